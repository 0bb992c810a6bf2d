/*
 * Tests LlmTranslator.TranslateAsync against a fake provider that prefixes "de:" to each line and
 * rewrites "55.50" as "55,5". The fake also records how many lines each request carried. The first
 * test sends three LINE blocks and checks four things: the line whose number changed is put back
 * to its source text, an oversized line is split into two requests and joined again, the counts
 * and log lines are right, and the prompt tokens add up over the requests. The second test checks
 * that plain, non-JSON text is skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Simple.ImageEdit;
using Xunit;

namespace Simple.OCRLlm.Tests;

public class TranslationTests
{
    /// <summary>Translates by prefixing "de:", and changes the numbers of any line holding "55.50".</summary>
    private sealed class CarelessTranslator : ILlmProvider
    {
        /// <summary>
        /// Gets one entry per AnalyzeAsync call, holding the line count of that request.
        /// </summary>
        public List<int> BatchSizes { get; } = new List<int>();

        public string Name => "Careless";

        public Task<LlmResponse> AnalyzeAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            var lines = JsonSerializer.Deserialize<TranslationPayload>(request.ExtractedText).Lines;
            BatchSizes.Add(lines.Count);
            // The anonymous type serializes with lowercase names lines, id and text, and each id
            // is echoed back unchanged.
            var answer = JsonSerializer.Serialize(new
            {
                lines = lines.Select(l => new { id = l.Id, text = "de:" + l.Text.Replace("55.50", "55,5") })
            });
            return Task.FromResult(new LlmResponse { JsonContent = answer, PromptTokens = 3, CompletionTokens = 2 });
        }

        public Task<IList<FieldValuePair>> AnalyzeFieldsAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            // Only AnalyzeAsync is used by these tests.
            throw new System.NotSupportedException();
        }
    }

    private sealed class TranslationPayload
    {
        public List<TranslatedLine> Lines { get; set; }
    }

    [Fact]
    public void ChangedNumbersAreRestoredAndALineTooLongForOneRequestIsSplitAndJoined()
    {
        // The line is 2500 words, about 12,500 characters, which is more than one request may
        // carry.
        var longLine = string.Join(" ", Enumerable.Repeat("word", 2500));
        var source = new PdfGeometryDocument();
        foreach (var text in new[] { "Total: 55.50", longLine, "Thank you" })
            source.Blocks.Add(new PdfLineBlock { BlockType = "LINE", Text = text, Page = 1 });
        var provider = new CarelessTranslator();
        var log = new List<string>();

        var outcome = LlmTranslator.TranslateAsync(provider, JsonSerializer.Serialize(source), "German", null, log.Add).Result;

        var lines = JsonSerializer.Deserialize<PdfGeometryDocument>(outcome.GeometryJson).Blocks.Select(b => b.Text).ToList();
        Assert.Equal("Total: 55.50", lines[0]);
        Assert.Equal("de:Thank you", lines[2]);
        Assert.StartsWith("de:word", lines[1]);
        // All 2500 words survive the round trip, so no segment is lost or doubled.
        Assert.Equal(2500, lines[1].Split(' ').Count(w => w.EndsWith("word")));
        // Two "de:" prefixes show that the line was sent as two segments, each translated once.
        Assert.Equal(2, lines[1].Split(' ').Count(w => w.StartsWith("de:")));
        // Translated counts the long line and "Thank you", while Preserved counts the restored
        // total line.
        Assert.Equal((2, 1), (outcome.Translated, outcome.Preserved));
        Assert.Contains(log, l => l.StartsWith("Translation restored to source (numbers changed: 55,50 became 55,5)"));
        // There are three source lines, and the long one becomes two segments, so four segments in
        // all.
        Assert.Contains("Translation: 3 lines split into 4 segments to fit the request budget.", log);
        Assert.True(provider.BatchSizes.Count > 1);
        Assert.Equal(3 * provider.BatchSizes.Count, outcome.PromptTokens);
    }

    [Fact]
    public void PlainTextIsNotTranslated()
    {
        var log = new List<string>();

        // The input here is raw text, not geometry JSON, so the result is null and exactly one log
        // line is written.
        Assert.Null(LlmTranslator.TranslateAsync(new CarelessTranslator(), "Total: 55.50", "German", null, log.Add).Result);
        Assert.StartsWith("Translation skipped: the text engine produced plain text", Assert.Single(log));
    }
}
