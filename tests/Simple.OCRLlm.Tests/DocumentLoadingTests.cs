/*
 * Checks that the path-based DocumentImageLoader and the stream-based DocumentStreamLoader produce
 * the same pages. A two-page PDF, a three-frame TIFF and single PNG, JPEG, GIF and BMP files must
 * each become pages numbered from 1, with the expected MIME type and pixel size. A second theory
 * feeds in pages of random noise whose encoding is too large, and expects them back as JPEG within
 * PageImageEncoder.MaxImageBytes at full width. Bytes in no known format must raise
 * NotSupportedException. TestFiles helpers write every input to disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;
using Xunit;

namespace Simple.OCRLlm.Tests;

public class DocumentLoadingTests
{
    /// <summary>
    /// Embedded base64 images for the gif and bmp cases; the theory expects them to load as 3
    /// pixels wide and 2 high.
    /// </summary>
    private const string Gif3x2 = "R0lGODlhAwACAIAAAAAAAP///ywAAAAAAwACAAACBEwSEQUAOw==";
    private const string Bmp3x2 = "Qk1OAAAAAAAAADYAAAAoAAAAAwAAAAIAAAABABgAAAAAABgAAAATCwAAEwsAAAAAAAAAAAAAECAwECAwECAwAAAAECAwECAwECAwAAAA";

    /// <summary>
    /// PDF and TIFF pages come back as PNG, while JPEG, GIF and BMP keep their own MIME types. The
    /// PDF case expects two 2480 by 3508 pages.
    /// </summary>
    [Theory]
    [InlineData("pdf", 2, "image/png", 2480, 3508)]
    [InlineData("tiff", 3, "image/png", 320, 240)]
    [InlineData("png", 1, "image/png", 320, 240)]
    [InlineData("jpeg", 1, "image/jpeg", 320, 240)]
    [InlineData("gif", 1, "image/gif", 3, 2)]
    [InlineData("bmp", 1, "image/bmp", 3, 2)]
    public void FileAndStreamLoadersTurnEachFormatIntoNumberedPages(string format, int pages, string mime, int width, int height)
    {
        var path = format switch
        {
            "pdf" => TestFiles.TextPdf(new[] { "Page one" }, new[] { "Page two" }),
            "tiff" => TestFiles.Tiff(3, 320, 240, false),
            "png" => TestFiles.Encode(TestFiles.Bitmap(320, 240, false), SKEncodedImageFormat.Png, ".png"),
            "jpeg" => TestFiles.Encode(TestFiles.Bitmap(320, 240, false), SKEncodedImageFormat.Jpeg, ".jpg"),
            "gif" => TestFiles.Save(".gif", Convert.FromBase64String(Gif3x2)),
            _ => TestFiles.Save(".bmp", Convert.FromBase64String(Bmp3x2))
        };

        // The stream load runs first and its file is closed before the path loader opens the same
        // file; .Result blocks until the async load ends.
        DocumentImage fromStream;
        using (var stream = File.OpenRead(path))
            fromStream = new DocumentStreamLoader().LoadAsync(stream, CancellationToken.None).Result;

        // Both loaders' page lists go through the same assertions, so they must agree on
        // numbering, MIME type and size.
        foreach (var loaded in new[] { DocumentImageLoader.LoadPages(path), fromStream.Pages.ToList() })
        {
            // Pages must be numbered 1 to n with no gaps, for example 1, 2, 3 for the three-frame
            // TIFF.
            Assert.Equal(Enumerable.Range(1, pages), loaded.Select(p => p.PageNumber));
            Assert.All(loaded, page =>
            {
                Assert.Equal(mime, page.MimeType);
                using var image = SKBitmap.Decode(page.ImageBytes);
                // A4 at 300 DPI rounds to 2479 or 2480 pixels.
                Assert.InRange(image.Width, width - 1, width);
                // Only the width gets a one-pixel tolerance; the height must match exactly.
                Assert.Equal(height, image.Height);
            });
        }
    }

    /// <summary>
    /// Two containers go through the same size cap: a PNG file and a one-frame TIFF, each holding
    /// the same kind of noise.
    /// </summary>
    [Theory]
    [InlineData(".png")]
    [InlineData(".tif")]
    public void PageOverTheSizeCapIsReencodedAsJpegUnderIt(string extension)
    {
        // Noise does not compress: 2000 x 1400 RGB pixels make a PNG of about 8 MiB.
        var path = extension == ".png"
            ? TestFiles.Encode(TestFiles.Bitmap(2000, 1400, true), SKEncodedImageFormat.Png, ".png")
            : TestFiles.Tiff(1, 2000, 1400, true);

        var page = Assert.Single(DocumentImageLoader.LoadPages(path));

        Assert.Equal("image/jpeg", page.MimeType);
        // The lower bound of 1 rules out an empty result, and the upper bound is the cap itself.
        Assert.InRange(page.ImageBytes.Length, 1, PageImageEncoder.MaxImageBytes);
        using var image = SKBitmap.Decode(page.ImageBytes);
        // The width stays 2000, so the page was not narrowed to get under the cap.
        Assert.Equal(2000, image.Width);
    }

    [Fact]
    public void StreamInNoKnownFormatIsNotSupported()
    {
        // Plain ASCII text matches no image or PDF signature.
        using var stream = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("plain text, not an image"));

        // ThrowsAsync returns a task, and Wait blocks so that a failed assertion fails this test.
        Assert.ThrowsAsync<NotSupportedException>(() => new DocumentStreamLoader().LoadAsync(stream, CancellationToken.None)).Wait();
    }
}
