/*
 * Loads page images from a file path, choosing the loader by extension, or from a stream by
 * delegating to DocumentStreamLoader. PDF pages and TIFF frames are each rendered and passed
 * through PageImageEncoder.Encode with 1-based page numbers. Any other extension is read as raw
 * bytes and passed through FitFile with a MIME type derived from the extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.PdfDoc;

namespace Simple.OCRLlm;

/// <summary>
/// Turns an image or PDF into the images an LLM reads.
/// </summary>
public class DocumentImageLoader : IDocumentLoader
{
    public static List<PageImage> LoadPages(string fileName)
    {
        // The extension is lower-cased so ".PDF" and ".TIF" match. A missing or unknown extension
        // falls through to LoadImage.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        switch (ext)
        {
            case ".pdf":
                return LoadPdf(fileName);

            case ".tif":
            case ".tiff":
                return LoadTiff(fileName);

            default:
                return LoadImage(fileName);
        }
    }

    /// <summary>
    /// The whole file is read into memory. FitFile keeps the bytes unchanged when they are at most
    /// MaxImageBytes, and re-encodes them as JPEG otherwise.
    /// </summary>
    private static List<PageImage> LoadImage(string fileName)
    {
        var pages = new List<PageImage>();

        var page = PageImageEncoder.FitFile(
            File.ReadAllBytes(fileName),
            GetMimeType(fileName),
            1);

        pages.Add(page);

        return pages;
    }

    private static List<PageImage> LoadTiff(string fileName)
    {
        var pages = new List<PageImage>();

        using (var fs = File.OpenRead(fileName))
        {
            var decoder = RegisteredDecoders
                .GetDecoder(fs)
                as TiffDecoder;

            // Each frame is decoded separately, so a five-frame TIFF yields PageImages numbered 1
            // to 5.
            int frames = decoder.GetFrameCount(fs);

            for (int i = 0; i < frames; i++)
            {
                // Rewinds before every frame because the previous Read moved the file position.
                fs.Position = 0;

                using (var image = decoder.Read(fs, i, null))
                {
                    pages.Add(
                        PageImageEncoder.Encode(
                            image,
                            i + 1));
                }
            }
        }

        return pages;
    }

    /// <summary>
    /// PdfDocument is used only for the page count. Each page is rendered by index from the file
    /// path through AtalaImage.
    /// </summary>
    private static List<PageImage> LoadPdf(string fileName)
    {
        var pages = new List<PageImage>();

        var document = new PdfDocument(fileName);

        try
        {
            for (int i = 0; i < document.Pages.Count; i++)
            {
                using (var image = new AtalaImage(
                           fileName,
                           i,
                           null))
                {
                    pages.Add(
                        PageImageEncoder.Encode(
                            image,
                            i + 1));
                }
            }
        }
        finally
        {
            // Closing in finally releases the document even when rendering or encoding a page
            // throws.
            document.Close();
        }

        return pages;
    }

    /// <summary>
    /// Unrecognized extensions are labelled application/octet-stream, and the file bytes are still
    /// passed on unchanged.
    /// </summary>
    private static string GetMimeType(string fileName)
    {
        var ext = Path.GetExtension(fileName)
            .ToLowerInvariant();

        switch (ext)
        {
            case ".jpg":
            case ".jpeg":
                return "image/jpeg";

            case ".png":
                return "image/png";

            case ".bmp":
                return "image/bmp";

            case ".gif":
                return "image/gif";

            case ".tif":
            case ".tiff":
                return "image/tiff";

            default:
                return "application/octet-stream";
        }
    }

    /// <summary>
    /// Ignores any file name and sniffs the stream's content instead.
    /// </summary>
    public Task<DocumentImage> LoadAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        return new DocumentStreamLoader().LoadAsync(
            stream,
            cancellationToken);
    }
}
