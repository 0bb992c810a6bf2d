// A stand-in for Atalasoft DotImage's image processing (a commercial imaging SDK that no registry
// here serves): SkiaSharp resamples.
using System.Drawing;
using SkiaSharp;

namespace Atalasoft.Imaging.ImageProcessing;

public class ImageResults
{
    internal ImageResults(AtalaImage image)
    {
        Image = image;
    }

    public AtalaImage Image { get; }
}

public class ResampleCommand
{
    private readonly Size _size;

    public ResampleCommand(Size size)
    {
        _size = size;
    }

    public ImageResults Apply(AtalaImage image)
    {
        var source = image.Bitmap;
        var resized = source.Resize(
            new SKImageInfo(_size.Width, _size.Height, source.ColorType, source.AlphaType),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

        return new ImageResults(new AtalaImage(resized, image.PixelFormat));
    }
}
