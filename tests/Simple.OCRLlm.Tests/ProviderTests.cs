/*
 * Tests four ILlmProvider implementations, chosen by name through LlmProviderFactory, against
 * ServiceHandler. ServiceHandler records each request body and replays fixed responses.
 * ServiceAnswer wraps content in each service's own response shape with 11 prompt and 7 completion
 * tokens, so one theory can check text, fence stripping, usage and field parsing for each
 * provider. Further tests cover Claude model strings and event streaming, usage values that are
 * null or not numbers, which failures are retried, and LlmFormRecognizer sending a page image
 * together with OCR text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Simple.OCRLlm.Tests;

/// <summary>Answers each request as a service would, and keeps what was sent.</summary>
internal sealed class ServiceHandler : HttpMessageHandler
{
    /// <summary>
    /// The fixed responses, served in order; each is a status code and a body.
    /// </summary>
    private readonly Queue<(HttpStatusCode Status, string Body)> _answers;

    public ServiceHandler(params (HttpStatusCode, string)[] answers)
    {
        _answers = new Queue<(HttpStatusCode, string)>(answers);
    }

    public List<string> Sent { get; } = new List<string>();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is stored before answering, or null when a request has no content. Tests read
        // Sent[0] for the first request and Sent.Count for the number of attempts.
        Sent.Add(request.Content == null ? null : await request.Content.ReadAsStringAsync());
        // Every answer but the last is dequeued once. The last is only peeked, so it answers every
        // later request. With two answers, request 1 gets the first and requests 2, 3 and so on
        // get the second.
        var (status, body) = _answers.Count > 1 ? _answers.Dequeue() : _answers.Peek();
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

public class ProviderTests
{
    private const string Answer = "{\"Fields\":[{\"FieldName\":\"Total\",\"Value\":\"55.50\"}]}";

    private static readonly LlmRequest Request = new LlmRequest { Prompt = "Find the total.", ExtractedText = "Total: 55.50", Mode = DocumentAnalysisMode.OcrOnly };

    private static ILlmProvider Provider(string name, HttpClient http)
    {
        var builder = new ClaudePromptBuilder();
        var chunker = new DefaultPageChunker();
        return new LlmProviderFactory(new ILlmProvider[]
        {
            new ClaudeProvider(http, "key", ClaudeModel.ClaudeHaiku45, builder, chunker),
            new OpenAiProvider(http, "key", builder, chunker),
            new GeminiProvider(http, "key", builder, chunker),
            new PerplexityAgentProvider(http, "key", builder, chunker)
        }).GetProvider(name);
    }

    private static string ServiceAnswer(string provider, string content)
    {
        // Serialize turns the content into a quoted JSON string, so the quotes and newlines it
        // holds are escaped before it is spliced into the body.
        var text = JsonSerializer.Serialize(content);
        // The default arm answers for Perplexity, using an output list of messages whose content
        // parts have the type output_text.
        return provider switch
        {
            "Claude" => "{\"content\":[{\"type\":\"text\",\"text\":" + text + "}],\"usage\":{\"input_tokens\":11,\"output_tokens\":7}}",
            "OpenAI" => "{\"choices\":[{\"message\":{\"content\":" + text + "}}],\"usage\":{\"prompt_tokens\":11,\"completion_tokens\":7}}",
            "Gemini" => "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":" + text + "}]}}],\"usageMetadata\":{\"promptTokenCount\":11,\"candidatesTokenCount\":7}}",
            _ => "{\"output\":[{\"type\":\"message\",\"content\":[{\"type\":\"output_text\",\"text\":" + text + "}]}],\"usage\":{\"input_tokens\":11,\"output_tokens\":7}}"
        };
    }

    [Theory]
    [InlineData("Claude")]
    [InlineData("OpenAI")]
    [InlineData("Gemini")]
    [InlineData("Perplexity")]
    public void EachProviderReturnsTheContentTokenUsageAndFields(string name)
    {
        // The reply wraps Answer in a ```json fence, and JsonContent must equal Answer with the
        // fence removed.
        var handler = new ServiceHandler((HttpStatusCode.OK, ServiceAnswer(name, "```json\n" + Answer + "\n```")));
        var provider = Provider(name, new HttpClient(handler));

        // Both calls go through the same handler, and with one answer it serves both.
        var response = provider.AnalyzeAsync(Request, CancellationToken.None).Result;
        var fields = provider.AnalyzeFieldsAsync(Request, CancellationToken.None).Result;

        Assert.Equal(name, provider.Name);
        Assert.Equal(Answer, response.JsonContent);
        Assert.Equal((11, 7), (response.PromptTokens, response.CompletionTokens));
        Assert.Equal("55.50", Assert.Single(fields, f => f.FieldName == "Total").Value);
        // The request's ExtractedText must appear in the body sent to the service.
        Assert.Contains("Total: 55.50", handler.Sent[0]);
    }

    /// <summary>
    /// Usage that is null, or has a null value or a numeric string, counts as zero tokens while the
    /// content is still read.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{\"prompt_tokens\":null,\"completion_tokens\":\"7\"}")]
    public void AUsageThatIsNullOrNotANumberCountsNoTokens(string usage)
    {
        var body = "{\"choices\":[{\"message\":{\"content\":" + JsonSerializer.Serialize(Answer) + "}}],\"usage\":" + usage + "}";
        var provider = Provider("OpenAI", new HttpClient(new ServiceHandler((HttpStatusCode.OK, body))));

        var response = provider.AnalyzeAsync(Request, CancellationToken.None).Result;

        Assert.Equal(Answer, response.JsonContent);
        Assert.Equal((0, 0), (response.PromptTokens, response.CompletionTokens));
    }

    [Fact]
    public void ClaudeByModelStringSendsThatModel()
    {
        var handler = new ServiceHandler((HttpStatusCode.OK, ServiceAnswer("Claude", Answer)));
        // This constructor takes a model string instead of a ClaudeModel value. The request body
        // must carry that exact string and a max_tokens of 4096.
        var provider = new ClaudeProvider(new HttpClient(handler), "key", "claude-3-haiku-20240307", new ClaudePromptBuilder(), new DefaultPageChunker());

        Assert.Equal(Answer, provider.AnalyzeAsync(Request, CancellationToken.None).Result.JsonContent);
        using var sent = JsonDocument.Parse(handler.Sent[0]);
        Assert.Equal("claude-3-haiku-20240307", sent.RootElement.GetProperty("model").GetString());
        Assert.Equal(4096, sent.RootElement.GetProperty("max_tokens").GetInt32());
    }

    [Fact]
    public void ClaudeStreamingReportsEachDeltaAndSendsTheWholeRequest()
    {
        // The event stream sends a start event, three text deltas and a stop event, each ending
        // with a blank line.
        var events = "event: message_start\ndata: {\"type\":\"message_start\"}\n\n" +
            string.Concat(new[] { "Hel", "lo", " world" }.Select(t =>
                "event: content_block_delta\ndata: {\"type\":\"content_block_delta\",\"delta\":{\"type\":\"text_delta\",\"text\":\"" + t + "\"}}\n\n")) +
            "event: message_stop\ndata: {\"type\":\"message_stop\"}\n\n";
        var handler = new ServiceHandler((HttpStatusCode.OK, events));
        var provider = new ClaudeProvider(new HttpClient(handler), "key", ClaudeModel.ClaudeSonnet5, new ClaudePromptBuilder(), new DefaultPageChunker());
        var chunks = new List<StreamingChunkEventArgs>();

        var response = provider.AnalyzeAsync(Request, new SynchronousProgress(chunks.Add), CancellationToken.None).Result;

        Assert.Equal("Hello world", response.RawContent);
        // Each delta is reported in order, followed by a final empty chunk marked IsComplete.
        // RawContent joins the deltas into "Hello world".
        Assert.Equal(new[] { "Hel", "lo", " world", "" }, chunks.Select(c => c.Text));
        Assert.True(chunks.Last().IsComplete);
        using var sent = JsonDocument.Parse(handler.Sent[0]);
        // ClaudeSonnet5 is sent as "claude-sonnet-5" with stream true, and the extracted text sits
        // in the first content part of the first message.
        Assert.Equal("claude-sonnet-5", sent.RootElement.GetProperty("model").GetString());
        Assert.True(sent.RootElement.GetProperty("stream").GetBoolean());
        Assert.Contains("Total: 55.50", sent.RootElement.GetProperty("messages")[0].GetProperty("content")[0].GetProperty("text").GetString());
    }

    /// <summary>
    /// An OK reply in plain prose counts as not JSON and is retried, and so is 429. A 400 error
    /// fails at once, and its message is built from the status code, its name, the error type and
    /// the error message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "Sure! The total is 55.50.", 2)]
    [InlineData(HttpStatusCode.TooManyRequests, "{\"error\":{\"message\":\"Rate limit reached\",\"type\":\"rate_limit\"}}", 2)]
    [InlineData(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"Unknown model\",\"type\":\"invalid_request_error\"}}", 1)]
    public void AnAnswerThatIsNotJsonAndATransientFailureAreRetriedAnErrorIsNot(HttpStatusCode first, string firstContent, int calls)
    {
        // Failure rows send a bare service error object, while the OK row is wrapped like a normal
        // answer. The handler's second answer is always valid JSON.
        var firstBody = first == HttpStatusCode.OK ? ServiceAnswer("OpenAI", firstContent) : firstContent;
        var handler = new ServiceHandler((first, firstBody), (HttpStatusCode.OK, ServiceAnswer("OpenAI", Answer)));
        var provider = Provider("OpenAI", new HttpClient(handler));

        var call = provider.AnalyzeAsync(Request, CancellationToken.None);

        if (calls == 1)
            Assert.Equal("OpenAI request failed (400 BadRequest): [invalid_request_error] Unknown model",
                Assert.ThrowsAny<HttpRequestException>(() => call.GetAwaiter().GetResult()).Message);
        else
            Assert.Equal(Answer, call.Result.JsonContent);
        // Sent.Count counts attempts: 2 where a retry took place and 1 for the 400 error.
        Assert.Equal(calls, handler.Sent.Count);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FormRecognizerSendsTheOcrTextAndReturnsTheForm(bool dynamic)
    {
        var handler = new ServiceHandler((HttpStatusCode.OK, ServiceAnswer("OpenAI", "{\"Total\":\"55.50\"}")));
        // FixedOcr supplies the OCR text. In Hybrid mode the first request must carry both that
        // text and the page as a PNG data URI.
        var recognizer = new LlmFormRecognizer(new DocumentStreamLoader(), new FixedOcr(), Provider("OpenAI", new HttpClient(handler)));
        using var stream = File.OpenRead(TestFiles.Png(TestFiles.TextPdf(TestFiles.Invoice)));

        // The dynamic call returns a result that can be read by field name. The typed call fills
        // InvoiceForm.Total from the answer's Total key.
        var total = dynamic
            ? recognizer.RecognizeDynamicAsync("Read the invoice.", stream, DocumentAnalysisMode.Hybrid, CancellationToken.None).Result["Total"]
            : recognizer.RecognizeAsync<InvoiceForm>("Read the invoice.", stream, DocumentAnalysisMode.Hybrid, CancellationToken.None).Result.Total;

        Assert.Equal("55.50", total);
        Assert.Contains("Total: 55.50 (from OCR)", handler.Sent[0]);
        Assert.Contains("data:image/png;base64,", handler.Sent[0]);
    }

    /// <summary>
    /// The type that RecognizeAsync fills; its Total property takes the answer's "Total" value.
    /// </summary>
    public class InvoiceForm
    {
        public string Total { get; set; }
    }

    /// <summary>
    /// Returns one page with fixed text for any document, so the test can find that text in the
    /// request body.
    /// </summary>
    private sealed class FixedOcr : IOcrProvider
    {
        public Task<OcrDocument> ExtractTextAsync(DocumentImage document, CancellationToken cancellationToken)
        {
            var ocr = new OcrDocument();
            ocr.Pages.Add(new OcrPage { PageNumber = 1, Text = "Total: 55.50 (from OCR)" });
            return Task.FromResult(ocr);
        }
    }

    /// <summary>
    /// Report calls straight through on the caller's thread, whereas Progress&lt;T&gt; posts to a
    /// SynchronizationContext or the thread pool. The chunk list is therefore complete and in order
    /// when AnalyzeAsync returns.
    /// </summary>
    private sealed class SynchronousProgress : IProgress<StreamingChunkEventArgs>
    {
        private readonly Action<StreamingChunkEventArgs> _report;

        public SynchronousProgress(Action<StreamingChunkEventArgs> report)
        {
            _report = report;
        }

        public void Report(StreamingChunkEventArgs value)
        {
            _report(value);
        }
    }
}
