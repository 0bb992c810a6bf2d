/*
 * Loads a document stream by handing it to a new DocumentStreamLoader, which detects the format
 * and renders the pages.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.OCRLlm;

public class AtalasoftDocumentLoader : IDocumentLoader
{
    public Task<DocumentImage> LoadAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        return new DocumentStreamLoader().LoadAsync(
            stream,
            cancellationToken);
    }
}
