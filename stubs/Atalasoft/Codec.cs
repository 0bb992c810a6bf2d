// A stand-in for Atalasoft DotImage's codecs (a commercial imaging SDK that no registry here serves):
// SkiaSharp encodes PNG and JPEG, LibTiff.NET reads the frames of a TIFF.
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace Atalasoft.Imaging.Codec;

public abstract class ImageEncoder
{
    internal abstract void Write(SKBitmap bitmap, Stream stream);
}

public class PngEncoder : ImageEncoder
{
    internal override void Write(SKBitmap bitmap, Stream stream)
    {
        bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
    }
}

public class JpegEncoder : ImageEncoder
{
    public int Quality { get; set; } = 80;

    internal override void Write(SKBitmap bitmap, Stream stream)
    {
        bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, Quality);
    }
}

public static class RegisteredDecoders
{
    /// <summary>The decoder for the image in the stream; null when no decoder reads it.</summary>
    public static TiffDecoder GetDecoder(Stream stream)
    {
        var header = new byte[4];
        var start = stream.Position;
        stream.ReadExactly(header);
        stream.Position = start;

        return TiffDecoder.IsTiff(header) ? new TiffDecoder() : null;
    }
}

public class TiffDecoder
{
    public int GetFrameCount(Stream stream)
    {
        using (var tiff = Open(stream))
        {
            return tiff.NumberOfDirectories();
        }
    }

    public AtalaImage Read(Stream stream, int frame, ProgressEventHandler progress)
    {
        return new AtalaImage(ReadFrame(stream, frame));
    }

    internal static bool IsTiff(byte[] header)
    {
        return (header[0] == 'I' && header[1] == 'I' && header[2] == 42 && header[3] == 0) ||
               (header[0] == 'M' && header[1] == 'M' && header[2] == 0 && header[3] == 42);
    }

    internal static SKBitmap ReadFrame(Stream stream, int frame)
    {
        using (var tiff = Open(stream))
        {
            if (!tiff.SetDirectory((short)frame))
                throw new IOException("The TIFF has no frame " + frame + ".");

            var width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            var height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            var hasAlpha = tiff.GetField(TiffTag.EXTRASAMPLES) != null;

            // Packed as 0xAABBGGRR, which is RGBA byte order on a little-endian machine.
            var raster = new int[width * height];
            if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                throw new IOException("TIFF frame " + frame + " could not be decoded.");

            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888,
                hasAlpha ? SKAlphaType.Unpremul : SKAlphaType.Opaque));
            Marshal.Copy(raster, 0, bitmap.GetPixels(), raster.Length);
            return bitmap;
        }
    }

    private static Tiff Open(Stream stream)
    {
        stream.Position = 0;
        return Tiff.ClientOpen("stream", "r", stream, new LeaveOpenStream())
            ?? throw new IOException("The stream holds no readable TIFF.");
    }

    /// <summary>Reads the caller's stream without closing it, so its next frame can be read.</summary>
    private sealed class LeaveOpenStream : TiffStream
    {
        public override void Close(object clientData)
        {
        }
    }
}
