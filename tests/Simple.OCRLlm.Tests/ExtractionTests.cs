/*
 * Runs LlmFieldExtractor end to end against the HTTP endpoint of StandInFixture, which
 * IClassFixture shares across the class. Each test builds a job with Job(), which asks for two OCR
 * fields and one table, and then runs Extract or TranslateDocumentAsync on generated invoice
 * files. The assertions read fields, table text, page text, raw JSON and token counts from the
 * outcome, along with messages gathered in _log. One test replaces this computer's default-account
 * file for its run and restores or deletes it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.Settings;
using Xunit;

namespace Simple.OCRLlm.Tests;

public class ExtractionTests : IClassFixture<StandInFixture>
{
    /// <summary>
    /// xUnit creates a new instance for each test, so _log holds only the current test's messages.
    /// </summary>
    private readonly StandInFixture _llm;
    private readonly List<string> _log = new List<string>();

    public ExtractionTests(StandInFixture llm)
    {
        _llm = llm;
        // Each test starts with an empty prompt cache.
        LlmFieldExtractor.ClearPromptCache();
    }

    /// <summary>
    /// Every provider name is pointed at the fixture's endpoint and model. A test changes the
    /// returned settings only where the job must differ.
    /// </summary>
    private UserSettings Job(string mode, string textEngine, string provider = "Custom")
    {
        var job = new UserSettings();
        job.ConfigFile.Job.Ocr = new Ocr
        {
            ApiClient = provider, ApiEndpoint = _llm.Endpoint, LlmModel = "stand-in",
            LlmAnalysisMode = mode, LlmTextEngine = textEngine, LlmPrompt = "Read this invoice."
        };
        job.ConfigFile.Job.Index.FieldList.AddRange(new[]
        {
            new IndexField { Name = "Invoice Number", Type = "OCR" },
            new IndexField { Name = "Total", Type = "OCR" },
            new IndexField { Name = "Items", Template = "3,Description", Type = "Table" }
        });
        return job;
    }

    private LlmExtractionOutcome Extract(string source, UserSettings job, Func<string, string> cloudText = null)
    {
        // The sixth argument is null. cloudText maps a source path to the geometry JSON a cloud
        // engine would return, and .Result blocks until extraction ends.
        return LlmFieldExtractor.ExtractAsync(source, "eng", job, new FileClient(), _log.Add, null, cloudText).Result;
    }

    [Theory]
    [InlineData("Custom")]
    [InlineData("Azure")]
    [InlineData("DeepSeek")]
    public void FieldsTableAndPageTextOfABornDigitalPdfAreWrittenOut(string provider)
    {
        var pdf = TestFiles.TextPdf(TestFiles.Invoice);

        var outcome = Extract(pdf, Job("OcrOnly", "Tesseract", provider));

        // The text layer itself, not OCR.
        Assert.Equal(new FileClient().GetPdfLineGeometryJson(pdf), outcome.PageText);
        Assert.Equal("INV-1001", outcome.Fields["Invoice Number"]);
        Assert.Equal("55.50", outcome.Fields["Total"]);
        // The table text starts with a header line, then joins cells with '|', ends each row with
        // '~' and closes with blank lines.
        Assert.Equal("TABLE_1_3\nDescription|Qty|Amount~\nPaper|2|10.00~\n\n\n", outcome.TableCsv);

        var output = TestFiles.NewPath(".txt");
        // WriteValues writes the sections KEY-VALUE PAIRS, PAGE TEXT, JSON DATA and TOKEN USAGE.
        // Keys are joined to their values with '~', as in "Total~55.50".
        LlmOutputFormatter.WriteValues(output, outcome.Fields, outcome.PageText, outcome.RawJson, outcome.TableCsv, outcome.PromptTokens, outcome.CompletionTokens);
        var written = File.ReadAllText(output);
        Assert.Contains("KEY-VALUE PAIRS\n\nInvoice Number~INV-1001\nTotal~55.50\n", written);
        Assert.Contains("PAGE TEXT\n\n{\"Blocks\":[{\"BlockType\":\"LINE\",\"Text\":\"ACME Supplies Ltd\"", written);
        Assert.Contains("JSON DATA\n\n{\"fields\":", written);
        // Both token counts must be positive whole numbers with no leading zero.
        Assert.Matches(@"TOKEN USAGE\n\nPrompt Tokens: [1-9]\d*\nCompletion Tokens: [1-9]\d*", written);
    }

    [Theory]
    [InlineData("Tesseract", "png", "Invoice Number: INV-1001")]
    [InlineData("SimpleOCR", "scan", "Invoice Number: INV-1001")]
    [InlineData("FineReader", "png", "Invoice Number: INV-1001")]
    [InlineData("AWSText", "png", "Fetched: from the cloud")]
    [InlineData("LLM", "png", "1 page images received: image/png")]
    [InlineData("Tesseract", "sidecar", "Invoice Number: from the sidecar")]
    public void EachTextEngineGivesThePageText(string textEngine, string document, string expected)
    {
        // Rendering the PDF to PNG leaves no text layer, so the chosen engine must read the
        // pixels. The "scan" case wraps that PNG in an image-only PDF.
        var png = TestFiles.Png(TestFiles.TextPdf(TestFiles.Invoice));
        var source = document == "scan" ? TestFiles.ScanPdf(png) : png;
        var job = Job("OcrOnly", textEngine);
        if (document == "sidecar")
        {
            job.ConfigFile.Job.Ocr.UseText = true;
            job.ConfigFile.Job.Ocr.TextFileType = "txt";
            // The sidecar has the source's name with a .txt extension, matching TextFileType, and
            // its text differs from the image so the test can tell which source was used.
            File.WriteAllText(Path.ChangeExtension(source, ".txt"), "Invoice Number: from the sidecar");
        }

        var cloud = new PdfGeometryDocument();
        cloud.Blocks.Add(new PdfLineBlock { BlockType = "LINE", Text = "Fetched: from the cloud", Page = 1 });
        // The callback returns cloud JSON only for the source path, and null for any other path.
        var outcome = Extract(source, job, path => path == source ? JsonSerializer.Serialize(cloud) : null);

        Assert.Contains(expected, outcome.PageText);
        // Only rows whose page text starts with "Invoice Number: " check the field, which must
        // equal the rest of that text, for example "INV-1001" or "from the sidecar".
        if (expected.StartsWith("Invoice Number: "))
            Assert.Equal(expected.Substring("Invoice Number: ".Length), outcome.Fields["Invoice Number"]);
    }

    [Fact]
    public void VisionOnlySendsImagesAndTranscribesThePageAfterwards()
    {
        var png = TestFiles.Png(TestFiles.TextPdf(TestFiles.Invoice));

        var outcome = Extract(png, Job("VisionOnly", "Tesseract"));

        // The reported byte count equals the PNG file's size, which shows the image was sent
        // without being re-encoded.
        Assert.StartsWith("1 page images received: image/png, " + new FileInfo(png).Length + " bytes", outcome.PageText);
        // The keys are only the two OCR fields, in job order, and the missing table gives the text
        // "NO TABLE FOUND".
        Assert.Equal(new[] { "Invoice Number", "Total" }, outcome.Fields.Keys);
        Assert.Equal("NO TABLE FOUND", outcome.TableCsv);
    }

    /// <summary>
    /// The first row is refused because of its endpoint, whatever the model. The second uses the
    /// provider's default endpoint and is refused by its model name.
    /// </summary>
    [Theory]
    [InlineData("custom-deepseek", "https://api.deepseek.com/chat/completions", "the API at 'https://api.deepseek.com/chat/completions' accepts no image input on any model")]
    [InlineData("deepseek-reasoner", null, "model 'deepseek-reasoner' does not support image input")]
    public void VisionModeIsRefusedWhereNoImagesAreTaken(string model, string endpoint, string reason)
    {
        var job = Job("VisionOnly", "LLM", "DeepSeek");
        job.ConfigFile.Job.Ocr.LlmModel = model;
        job.ConfigFile.Job.Ocr.ApiEndpoint = endpoint;

        // No file named "unread.png" is created, so the refusal has to come before any page is
        // loaded.
        var error = Assert.Throws<InvalidOperationException>(() =>
            LlmFieldExtractor.ExtractAsync("unread.png", "eng", job, new FileClient()).GetAwaiter().GetResult());

        Assert.Contains(reason, error.Message);
    }

    [Theory]
    [InlineData(".md")]
    [InlineData(".zip")]
    public void SkillFileLeadsTheRawPromptAndTheAnswerComesBackVerbatim(string kind)
    {
        var skill = TestFiles.NewPath(kind);
        if (kind == ".md")
            File.WriteAllText(skill, "Invoices from ACME list the total last.");
        else
            using (var zip = ZipFile.Open(skill, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("rules.md").Open()))
                writer.Write("Invoices from ACME list the total last.");

        var job = Job("OcrOnly", "Tesseract");
        // With raw output on, the reply is not parsed: Fields stays null and RawJson equals
        // PageText.
        job.ConfigFile.Job.Ocr.LlmRawOutput = true;
        job.ConfigFile.Job.Ocr.LlmSkillFilePath = skill;

        var outcome = Extract(TestFiles.TextPdf(TestFiles.Invoice), job);

        var first = kind == ".md" ? "Invoices from ACME list the total last." : "=== rules.md ===";
        // The endpoint answers with a description of the prompt it received, so the page text
        // shows that the skill text opens the prompt.
        Assert.StartsWith("Received a prompt of ", outcome.PageText);
        Assert.Contains(" beginning \"" + first + "\"", outcome.PageText);
        Assert.Equal(outcome.RawJson, outcome.PageText);
        Assert.Null(outcome.Fields);
        Assert.Contains("LLM Skill File: " + skill, _log);
    }

    [Fact]
    public void JobOnThisComputersDefaultAccountUsesIt()
    {
        // Keeps the current defaults file's content, or null when there is none, so finally can
        // put it back or delete it.
        var saved = File.Exists(LlmDefaults.FilePath) ? File.ReadAllText(LlmDefaults.FilePath) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(LlmDefaults.FilePath));
        File.WriteAllText(LlmDefaults.FilePath, JsonSerializer.Serialize(new LlmDefaults { Provider = "Custom", Endpoint = _llm.Endpoint, Model = "stand-in" }));
        try
        {
            // The job names OpenAI with a different endpoint. LlmUseGlobal makes the extractor use
            // the defaults file's provider, endpoint and model instead, so a correct field shows
            // the job's own account was not used.
            var job = Job("OcrOnly", "Tesseract", "OpenAI");
            job.ConfigFile.Job.Ocr.ApiEndpoint = "http://localhost:9/unused";
            job.ConfigFile.Job.Ocr.LlmUseGlobal = true;

            var outcome = Extract(TestFiles.TextPdf(TestFiles.Invoice), job);

            Assert.Equal("INV-1001", outcome.Fields["Invoice Number"]);
            Assert.Contains("AI account: this computer's default (Custom).", _log);
        }
        finally
        {
            if (saved == null)
                File.Delete(LlmDefaults.FilePath);
            else
                File.WriteAllText(LlmDefaults.FilePath, saved);
        }
    }

    [Fact]
    public void TranslationKeepsEachLineWhereItWas()
    {
        var pdf = TestFiles.TextPdf(TestFiles.Invoice);
        var job = Job("OcrOnly", "Tesseract");
        job.ConfigFile.Job.Ocr.LlmTranslateTo = "French";

        // TranslateDocumentAsync returns geometry JSON with translated block text, a count of
        // translated lines, and token usage.
        var outcome = LlmFieldExtractor.TranslateDocumentAsync(pdf, "eng", job, new FileClient(), _log.Add).Result;

        var source = JsonSerializer.Deserialize<PdfGeometryDocument>(new FileClient().GetPdfLineGeometryJson(pdf));
        var translated = JsonSerializer.Deserialize<PdfGeometryDocument>(outcome.GeometryJson);
        // Each block's text becomes "[French] " followed by its original text, and each block
        // keeps its top coordinate, so the lines stay where they were.
        Assert.Equal(source.Blocks.Select(b => "[French] " + b.Text), translated.Blocks.Select(b => b.Text));
        Assert.Equal(source.Blocks.Select(b => b.Geometry.BoundingBox.Top), translated.Blocks.Select(b => b.Geometry.BoundingBox.Top));
        // The count must equal the number of entries in TestFiles.Invoice.
        Assert.Equal(TestFiles.Invoice.Length, outcome.Translated);
        Assert.True(outcome.PromptTokens > 0 && outcome.CompletionTokens > 0);
    }
}
