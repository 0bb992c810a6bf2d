/*
 * Loads a document from a stream by looking at its leading bytes rather than at any file name.
 * DetectFormat picks PDF, TIFF or single-image handling. Each loader runs on the thread pool,
 * renders pages through PageImageEncoder with 1-based page numbers and returns them in a
 * DocumentImage. Every step sets stream.Position, so the stream has to be seekable, and it is read
 * several times rather than consumed once.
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

public class DocumentStreamLoader : IDocumentLoader
{
    public async Task<DocumentImage> LoadAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        // Null is rejected before DetectFormat, which would otherwise fail when setting Position.
        if (stream == null)
            throw new ArgumentNullException("stream");

        // DetectFormat throws NotSupportedException itself when no signature matches.
        var format = DetectFormat(stream);

        switch (format)
        {
            case "pdf":
                return await LoadPdfAsync(
                    stream,
                    cancellationToken);

            case "tiff":
                return await LoadTiffAsync(
                    stream,
                    cancellationToken);

            case "image":
                return await LoadImageAsync(
                    stream,
                    cancellationToken);

            default:
                throw new NotSupportedException(
                    "Unsupported file format.");
        }
    }

    /// <summary>
    /// Passing the token to Task.Run only prevents the work from starting; once the copy and
    /// encoding begin, they run to completion.
    /// </summary>
    private Task<DocumentImage> LoadImageAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        return Task.Run(
            () =>
            {
                // Rewinds so the copy includes the whole stream and not just the part after the
                // current position.
                stream.Position = 0;

                byte[] bytes;
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }

                // The MIME type comes from the bytes, because a stream has no extension to go by.
                var page = PageImageEncoder.FitFile(
                    bytes,
                    DetectMimeType(bytes),
                    1);
                return new DocumentImage
                {
                    Pages = new List<PageImage>
                    {
                        page
                    }
                };
            },
            cancellationToken);
    }

    private Task<DocumentImage> LoadTiffAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        return Task.Run(
            () =>
            {
                var pages = new List<PageImage>();

                // The decoder is looked up from the stream's content, so the position must be at
                // the start first.
                stream.Position = 0;

                var decoder = RegisteredDecoders
                    .GetDecoder(stream)
                    as TiffDecoder;

                var frames = decoder.GetFrameCount(stream);

                for (int i = 0; i < frames; i++)
                {
                    // Rewinds before each frame because the previous Read advanced the stream.
                    stream.Position = 0;

                    using (var atalaImage = decoder.Read(stream, i, null))
                    {
                        pages.Add(
                            PageImageEncoder.Encode(
                                atalaImage,
                                i + 1));
                    }
                }

                return new DocumentImage
                {
                    Pages = pages
                };
            },
            cancellationToken);
    }

    private Task<DocumentImage> LoadPdfAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        return Task.Run(
            () =>
            {
                var pages = new List<PageImage>();

                // Rewinds before TemporaryPdfFile copies the stream, since CopyTo starts from the
                // current position.
                stream.Position = 0;

                // The temporary copy exists only so PdfDocument can open the PDF by path to count
                // its pages; it is deleted when the using block ends.
                using (var tempFile = new TemporaryPdfFile(stream))
                {
                    var document = new PdfDocument(tempFile.FileName);

                    try
                    {
                        for (int i = 0; i < document.Pages.Count; i++)
                        {
                            // Each page is rendered from the original stream, so it is rewound
                            // before every AtalaImage read.
                            stream.Position = 0;

                            using (var atalaImage =
                                new AtalaImage(stream, i, null))
                            {
                                pages.Add(
                                    PageImageEncoder.Encode(
                                        atalaImage,
                                        i + 1));
                            }
                        }
                    }
                    finally
                    {
                        // The document is closed in the inner finally before the using block
                        // disposes the temporary file, so the file is released before the delete.
                        document.Close();
                    }
                }

                return new DocumentImage
                {
                    Pages = pages
                };
            },
            cancellationToken);
    }

    /// <summary>
    /// Reads up to 8 bytes, but only the first two to four are compared. The position is reset to 0
    /// afterwards so the chosen loader starts at the beginning.
    /// </summary>
    private static string DetectFormat(Stream stream)
    {
        var header = new byte[8];

        stream.Position = 0;
        // A stream shorter than 8 bytes leaves the remaining header bytes at zero. An empty stream
        // leaves header[0] at zero, which no check below accepts, so it ends in the exception at
        // the bottom.
        stream.Read(header, 0, header.Length);
        stream.Position = 0;

        // Checks run in a fixed order, first PDF, then the two TIFF signatures, then PNG, JPEG,
        // GIF and BMP, and the first match wins.
        if (header[0] == 0x25 &&
            header[1] == 0x50 &&
            header[2] == 0x44 &&
            header[3] == 0x46)
            return "pdf";

        if (header[0] == 0x49 &&
            header[1] == 0x49 &&
            header[2] == 0x2A &&
            header[3] == 0x00)
            return "tiff";

        if (header[0] == 0x4D &&
            header[1] == 0x4D &&
            header[2] == 0x00 &&
            header[3] == 0x2A)
            return "tiff";

        if (header[0] == 0x89 &&
            header[1] == 0x50 &&
            header[2] == 0x4E &&
            header[3] == 0x47)
            return "image";

        // JPEG and BMP are recognized from only two bytes, so these are the loosest checks here.
        if (header[0] == 0xFF &&
            header[1] == 0xD8)
            return "image";

        if (header[0] == 0x47 &&
            header[1] == 0x49 &&
            header[2] == 0x46)
            return "image";

        if (header[0] == 0x42 &&
            header[1] == 0x4D)
            return "image";

        throw new NotSupportedException(
            "Unable to determine document type.");
    }

    /// <summary>
    /// Looks only at the first two bytes, after requiring at least 8. Any shorter input, or an
    /// unmatched one, is labelled application/octet-stream.
    /// </summary>
    private static string DetectMimeType(byte[] bytes)
    {
        if (bytes.Length < 8)
        {
            return "application/octet-stream";
        }

        if (bytes[0] == 0x89 && bytes[1] == 0x50)
        {
            return "image/png";
        }

        if (bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            return "image/jpeg";
        }

        if (bytes[0] == 0x47 && bytes[1] == 0x49)
        {
            return "image/gif";
        }

        if (bytes[0] == 0x42 && bytes[1] == 0x4D)
        {
            return "image/bmp";
        }

        if ((bytes[0] == 0x49 && bytes[1] == 0x49) ||
            (bytes[0] == 0x4D && bytes[1] == 0x4D))
        {
            return "image/tiff";
        }

        return "application/octet-stream";
    }
}
