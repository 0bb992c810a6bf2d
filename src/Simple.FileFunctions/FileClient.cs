using System.Linq;
using System.Text.Json;
using Simple.ImageEdit;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Simple.FileFunctions;

/// <summary>
/// Reads a PDF's text layer.
/// </summary>
public class FileClient
{
    /// <summary>True when the PDF's pages are scans: they hold raster images, or the file has no text layer at all.</summary>
    public bool IsImagePDF(string path)
    {
        using (var document = PdfDocument.Open(path))
        {
            var pages = document.GetPages().ToList();
            return pages.Any(p => p.GetImages().Any()) || pages.All(p => p.Letters.Count == 0);
        }
    }

    /// <summary>
    /// The serialized <see cref="PdfGeometryDocument"/> of the PDF's text layer, visible or not: a
    /// "LINE" block a text line, in reading order, boxed as fractions of the page from its top left.
    /// </summary>
    public string GetPdfLineGeometryJson(string path)
    {
        var geometry = new PdfGeometryDocument();

        using (var document = PdfDocument.Open(path))
        {
            foreach (var page in document.GetPages())
            {
                var words = NearestNeighbourWordExtractor.Instance.GetWords(page.Letters);
                var blocks = UnsupervisedReadingOrderDetector.Instance.Get(DocstrumBoundingBoxes.Instance.GetBlocks(words));

                foreach (var line in blocks.SelectMany(b => b.TextLines))
                {
                    var box = line.BoundingBox;
                    geometry.Blocks.Add(new PdfLineBlock
                    {
                        BlockType = "LINE",
                        Text = line.Text,
                        Page = page.Number,
                        Geometry = new Geometry
                        {
                            BoundingBox = new BoundingBox
                            {
                                Left = (float)(box.Left / page.Width),
                                Top = (float)((page.Height - box.Top) / page.Height),
                                Width = (float)(box.Width / page.Width),
                                Height = (float)(box.Height / page.Height)
                            }
                        }
                    });
                }
            }
        }

        return JsonSerializer.Serialize(geometry);
    }
}
