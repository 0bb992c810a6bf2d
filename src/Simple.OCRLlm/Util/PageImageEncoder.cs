/*
 * Produces PageImage values whose bytes stay within MaxImageBytes where possible. Rendered pages
 * are tried as PNG first and fall back to JPEG. Raw file bytes are kept as they are when small
 * enough, and are otherwise decoded and re-encoded as JPEG. EncodeJpeg steps down through quality
 * levels and then shrinks the image, repeating until one encoding fits.
 */
using System;
using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;

namespace Simple.OCRLlm;

/// <summary>
/// Encodes page images for the cloud providers, keeping each one under the size cap.
/// </summary>
internal static class PageImageEncoder
{
    /// <summary>
    /// 7 MiB, that is 7,340,032 bytes.
    /// </summary>
    internal const int MaxImageBytes = 7 * 1024 * 1024;

    /// <summary>
    /// Tried in this order each round, so the highest quality that fits is kept.
    /// </summary>
    private static readonly int[] JpegQualities = { 85, 70, 55, 40 };

    public static PageImage Encode(AtalaImage image, int pageNumber)
    {
        using (var png = new MemoryStream())
        {
            image.Save(png, new PngEncoder(), null);

            // A PNG exactly at the cap is still accepted; only a larger one falls back to JPEG.
            if (png.Length <= MaxImageBytes)
            {
                return new PageImage
                {
                    PageNumber = pageNumber,
                    MimeType = "image/png",
                    ImageBytes = png.ToArray()
                };
            }
        }

        return new PageImage
        {
            PageNumber = pageNumber,
            MimeType = "image/jpeg",
            ImageBytes = EncodeJpeg(image)
        };
    }

    /// <summary>
    /// Bytes at or under the cap are passed through with the caller's MIME type and are never
    /// decoded.
    /// </summary>
    public static PageImage FitFile(byte[] bytes, string mimeType, int pageNumber)
    {
        if (bytes.Length <= MaxImageBytes)
        {
            return new PageImage
            {
                PageNumber = pageNumber,
                MimeType = mimeType,
                ImageBytes = bytes
            };
        }

        try
        {
            using (var input = new MemoryStream(bytes))
            using (var image = new AtalaImage(input, 0, null))
            {
                return new PageImage
                {
                    PageNumber = pageNumber,
                    MimeType = "image/jpeg",
                    ImageBytes = EncodeJpeg(image)
                };
            }
        }
        catch (Exception)
        {
            // If the bytes cannot be decoded as an image, they are returned unchanged even though
            // they exceed the cap.
            return new PageImage
            {
                PageNumber = pageNumber,
                MimeType = mimeType,
                ImageBytes = bytes
            };
        }
    }

    /// <summary>
    /// Never disposes the caller's image. owned marks when current is a copy made here, a
    /// pixel-format conversion or a resample, so that only such copies are disposed.
    /// </summary>
    private static byte[] EncodeJpeg(AtalaImage image)
    {
        var current = image;
        var owned = false;
        byte[] encoded = null;

        try
        {
            // Images already in 8bpp grayscale or 24bpp BGR are saved as they are; any other
            // format is first converted to a 24bpp BGR copy.
            if (current.PixelFormat != PixelFormat.Pixel8bppGrayscale &&
                current.PixelFormat != PixelFormat.Pixel24bppBgr)
            {
                current = current.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);
                owned = true;
            }

            // Runs up to 6 rounds of 4 quality levels, 24 encodings in all, returning the first
            // one that fits.
            for (int round = 0; round < 6; round++)
            {
                foreach (var quality in JpegQualities)
                {
                    using (var output = new MemoryStream())
                    {
                        current.Save(output, new JpegEncoder { Quality = quality }, null);
                        encoded = output.ToArray();
                    }

                    if (encoded.Length <= MaxImageBytes)
                        return encoded;
                }

                // Each round scales both sides to 70% with integer division, never below 1 pixel.
                // For example, 3000x4000 becomes 2100x2800, then 1470x1960.
                var width = Math.Max(1, current.Width * 7 / 10);
                var height = Math.Max(1, current.Height * 7 / 10);

                var smaller = new ResampleCommand(new Size(width, height)).Apply(current).Image;

                // The copy from the previous round is disposed before being replaced; the caller's
                // image is not, because owned is false until the first copy exists.
                if (owned)
                    current.Dispose();

                current = smaller;
                owned = true;
            }

            // Reached only when nothing fit: returns the quality-40 encoding from the sixth round,
            // which is still over the cap. The image resampled after that round is never encoded.
            return encoded;
        }
        finally
        {
            // Disposes whichever copy current holds at exit, including after an exception.
            if (owned)
                current.Dispose();
        }
    }
}
