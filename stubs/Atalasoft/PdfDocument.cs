// A stand-in for Atalasoft DotImage's PDF document (a commercial imaging SDK that no registry here
// serves): PDFtoImage counts the pages.
using System.IO;

namespace Atalasoft.PdfDoc;

public class PdfDocument
{
    private readonly FileStream _file;

    public PdfDocument(string fileName)
    {
        _file = File.OpenRead(fileName);
        Pages = new PdfPageCollection(PDFtoImage.Conversion.GetPageCount(_file, leaveOpen: true));
    }

    public PdfPageCollection Pages { get; }

    public void Close()
    {
        _file.Dispose();
    }
}

public class PdfPageCollection
{
    internal PdfPageCollection(int count)
    {
        Count = count;
    }

    public int Count { get; }
}
