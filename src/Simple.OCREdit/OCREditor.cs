// SimpleOCR, the maker's own OCR engine, can't be had here: Debian's tesseract program stands in for
// it, so both engines run tesseract. Tesseract itself runs for real.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.PdfDoc;
using Simple.FileFunctions;
using Simple.ImageEdit;

namespace Simple.OCREdit;

public enum OCREngines
{
    Tesseract,
    SimpleOCR
}

/// <summary>
/// OCRs an image, a TIFF (its frames are its pages) or an image-only PDF (its pages rendered first).
/// </summary>
public class OCREditor : IDisposable
{
    private readonly OCREngines _engine;
    private string _workFolder;

    public OCREditor(OCREngines engine)
    {
        _engine = engine;
    }

    /// <summary>Asks for PDF/A output; the tesseract stand-in writes a plain searchable PDF either way.</summary>
    public bool PDFA { get; set; }

    /// <summary>
    /// The engine's native line geometry: a LINE block a line, its words joined, boxed as fractions
    /// of the page. Null for SimpleOCR, which has no native result.
    /// </summary>
    public PdfGeometryDocument OCRLineGeometry(string source, string language)
    {
        if (_engine == OCREngines.SimpleOCR)
            return null;

        var document = new PdfGeometryDocument();
        float pageWidth = 1, pageHeight = 1;
        PdfLineBlock line = null;

        // Columns: level page_num block_num par_num line_num word_num left top width height conf text
        foreach (var row in File.ReadAllLines(RunTesseract(source, language, "tsv")))
        {
            var cells = row.Split('\t');
            if (cells.Length < 12 || !int.TryParse(cells[0], out var level))
                continue;

            float left = float.Parse(cells[6]), top = float.Parse(cells[7]);
            float width = float.Parse(cells[8]), height = float.Parse(cells[9]);

            if (level == 1)
            {
                pageWidth = width;
                pageHeight = height;
            }
            else if (level == 4)
            {
                line = new PdfLineBlock
                {
                    BlockType = "LINE",
                    Text = string.Empty,
                    Page = int.Parse(cells[1]),
                    Geometry = new Geometry
                    {
                        BoundingBox = new BoundingBox
                        {
                            Left = left / pageWidth,
                            Top = top / pageHeight,
                            Width = width / pageWidth,
                            Height = height / pageHeight
                        }
                    }
                };
                document.Blocks.Add(line);
            }
            else if (level == 5 && line != null && cells[11].Trim().Length > 0)
            {
                line.Text = line.Text.Length == 0 ? cells[11].Trim() : line.Text + " " + cells[11].Trim();
            }
        }

        document.Blocks.RemoveAll(b => b.Text.Length == 0);
        return document;
    }

    /// <summary>Writes a searchable PDF of the source to dest.</summary>
    public void OCRImage(string source, string dest, string language)
    {
        File.Move(RunTesseract(source, language, "pdf"), dest, true);
    }

    public void Dispose()
    {
        if (_workFolder != null && Directory.Exists(_workFolder))
            Directory.Delete(_workFolder, true);
    }

    private string WorkFolder
    {
        get
        {
            if (_workFolder == null)
                _workFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "OCREditor-" + Guid.NewGuid().ToString("N"))).FullName;

            return _workFolder;
        }
    }

    /// <summary>Runs tesseract with one output format; returns the file it wrote.</summary>
    private string RunTesseract(string source, string language, string format)
    {
        var outputBase = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("tesseract")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(FileTypes.IsPDF(source) ? RenderPages(source) : source);
        start.ArgumentList.Add(outputBase);
        if (!string.IsNullOrEmpty(language))
        {
            start.ArgumentList.Add("-l");
            start.ArgumentList.Add(language);
        }
        start.ArgumentList.Add(format);

        using (var process = Process.Start(start))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            output.Wait();

            if (process.ExitCode != 0)
                throw new InvalidOperationException("tesseract failed on " + source + " (exit code " + process.ExitCode + "): " + errors.Trim());
        }

        return outputBase + "." + format;
    }

    /// <summary>Renders each page of a PDF to a PNG; returns the list file that names them, which tesseract reads as its pages.</summary>
    private string RenderPages(string source)
    {
        var list = new StringBuilder();
        var document = new PdfDocument(source);

        try
        {
            for (int i = 0; i < document.Pages.Count; i++)
            {
                var page = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N") + ".png");

                using (var image = new AtalaImage(source, i, null))
                using (var file = File.Create(page))
                {
                    image.Save(file, new PngEncoder(), null);
                }

                list.AppendLine(page);
            }
        }
        finally
        {
            document.Close();
        }

        var listFile = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(listFile, list.ToString());
        return listFile;
    }
}
