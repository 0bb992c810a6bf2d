/*
 * Builds throwaway input files in a shared temp folder, each under a fresh GUID name. TextPdf
 * output can feed Png, whose output can feed ScanPdf, giving a born-digital, scanned and
 * image-only form of the same text. Bitmap plus Encode gives SkiaSharp images in any encoded
 * format, and Tiff writes multi-frame RGB TIFFs with LibTiff.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Simple.OCRLlm.Tests;

/// <summary>Input documents the tests make for themselves.</summary>
internal static class TestFiles
{
    /// <summary>
    /// Six lines of one invoice page, meant to be passed as a single page to TextPdf.
    /// </summary>
    public static readonly string[] Invoice =
    {
        "ACME Supplies Ltd", "Invoice Number: INV-1001", "Date: 2026-03-14",
        "Description | Qty | Amount", "Paper | 2 | 10.00", "Total: 55.50"
    };

    public static string NewPath(string extension)
    {
        // CreateDirectory returns the existing folder if it is already there, so repeated calls
        // share one folder.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Simple.OCRLlm.Tests")).FullName;
        return Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
    }

    /// <summary>A born-digital PDF: one page a line array, in Helvetica.</summary>
    public static string TextPdf(params string[][] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            for (int i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 14, new PdfPoint(60, 780 - 28 * i), font);
        }

        return Save(".pdf", builder.Build());
    }

    /// <summary>A PNG scan of a text PDF's first page.</summary>
    public static string Png(string pdf)
    {
        var path = NewPath(".png");
        // Frame 0 of the PDF is read as an image and saved as PNG.
        using (var image = new AtalaImage(pdf, 0, null))
        using (var file = File.Create(path))
            image.Save(file, new PngEncoder(), null);
        return path;
    }

    /// <summary>An image-only PDF: the PNG as its one page.</summary>
    public static string ScanPdf(string png)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // The rectangle spans the whole A4 page, so the image covers the page edge to edge.
        page.AddPng(File.ReadAllBytes(png), new PdfRectangle(0, 0, page.PageSize.Width, page.PageSize.Height));
        return Save(".pdf", builder.Build());
    }

    /// <summary>An RGB image of random pixels (noise does not compress), or of one colour.</summary>
    public static SKBitmap Bitmap(int width, int height, bool noise)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        // Rgba8888 takes four bytes per pixel, so a 10 by 10 bitmap needs 400 bytes.
        var pixels = new byte[width * height * 4];
        if (noise)
            new Random(7).NextBytes(pixels);
        else
            Array.Fill(pixels, (byte)200);
        Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    public static string Encode(SKBitmap bitmap, SKEncodedImageFormat format, string extension)
    {
        // The bitmap is disposed here, so the caller must not use it after this call.
        using (bitmap)
        using (var data = bitmap.Encode(format, 90))
            return Save(extension, data.ToArray());
    }

    public static string Tiff(int frames, int width, int height, bool noise)
    {
        var path = NewPath(".tif");
        // One row holds three 8-bit samples per pixel, matching SAMPLESPERPIXEL 3 and
        // BITSPERSAMPLE 8.
        var row = new byte[width * 3];
        // One Random serves all frames, so noisy frames differ from each other. Without noise the
        // row stays all zero and each frame is black.
        var random = new Random(7);
        using (var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w"))
        {
            for (int frame = 0; frame < frames; frame++)
            {
                // These tags are set again for each frame, because each frame is its own
                // directory.
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                // ROWSPERSTRIP equal to the height stores each frame as a single strip.
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                for (int y = 0; y < height; y++)
                {
                    if (noise)
                        random.NextBytes(row);
                    tiff.WriteScanline(row, y);
                }
                // WriteDirectory closes the current frame, and the next SetField calls start a new
                // one.
                tiff.WriteDirectory();
            }
        }

        return path;
    }

    public static string Save(string extension, byte[] bytes)
    {
        var path = NewPath(extension);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
