// A stand-in for Atalasoft DotImage, a commercial imaging SDK that no registry here serves.
// Only the members that Simple.OCRLlm calls; PDFtoImage renders PDF pages, SkiaSharp decodes and
// encodes images, and LibTiff.NET reads TIFF frames.
using System;
using System.IO;
using Atalasoft.Imaging.Codec;
using SkiaSharp;

namespace Atalasoft.Imaging;

public delegate void ProgressEventHandler(object sender, EventArgs e);

public enum PixelFormat
{
    Pixel8bppGrayscale,
    Pixel24bppBgr,
    Pixel32bppBgra
}

/// <summary>
/// One decoded image: a frame of an image or TIFF file, or a rendered page of a PDF.
/// </summary>
public class AtalaImage : IDisposable
{
    internal AtalaImage(SKBitmap bitmap, PixelFormat pixelFormat)
    {
        Bitmap = bitmap;
        PixelFormat = pixelFormat;
    }

    internal AtalaImage(SKBitmap bitmap)
        : this(bitmap, bitmap.ColorType == SKColorType.Gray8 ? PixelFormat.Pixel8bppGrayscale
            : bitmap.AlphaType == SKAlphaType.Opaque ? PixelFormat.Pixel24bppBgr : PixelFormat.Pixel32bppBgra)
    {
    }

    public AtalaImage(string fileName, int frame, ProgressEventHandler progress)
        : this(ReadFile(fileName, frame))
    {
    }

    public AtalaImage(Stream stream, int frame, ProgressEventHandler progress)
        : this(Read(stream, frame))
    {
    }

    internal SKBitmap Bitmap { get; }

    public PixelFormat PixelFormat { get; }

    public int Width => Bitmap.Width;

    public int Height => Bitmap.Height;

    public AtalaImage GetChangedPixelFormat(PixelFormat pixelFormat)
    {
        if (pixelFormat == PixelFormat.Pixel8bppGrayscale)
            return new AtalaImage(Bitmap.Copy(SKColorType.Gray8), pixelFormat);

        if (pixelFormat == PixelFormat.Pixel32bppBgra)
            return new AtalaImage(Bitmap.Copy(SKColorType.Bgra8888), pixelFormat);

        // No alpha: transparent pixels are laid over white, as on a printed page.
        var opaque = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(opaque))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(Bitmap, 0, 0, new SKSamplingOptions());
        }

        return new AtalaImage(opaque, pixelFormat);
    }

    public void Save(Stream stream, ImageEncoder encoder, ProgressEventHandler progress)
    {
        encoder.Write(Bitmap, stream);
    }

    public void Dispose()
    {
        Bitmap.Dispose();
    }

    private static SKBitmap ReadFile(string fileName, int frame)
    {
        using (var file = File.OpenRead(fileName))
        {
            return Read(file, frame);
        }
    }

    private static SKBitmap Read(Stream stream, int frame)
    {
        var header = new byte[4];
        stream.Position = 0;
        stream.ReadExactly(header);
        stream.Position = 0;

        if (header[0] == '%' && header[1] == 'P' && header[2] == 'D' && header[3] == 'F')
            return PDFtoImage.Conversion.ToImage(stream, frame, leaveOpen: true);

        if (TiffDecoder.IsTiff(header))
            return TiffDecoder.ReadFrame(stream, frame);

        return SKBitmap.Decode(stream)
            ?? throw new NotSupportedException("The stream holds no image in a format that can be decoded.");
    }
}
