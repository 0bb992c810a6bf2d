/*
 * Sends document-analysis requests to the Anthropic Messages API, either as one request or as a
 * stream of server-sent events. The non-streaming AnalyzeAsync passes CallClaudeAsync to LlmRetry,
 * which may call it several times. CallClaudeAsync posts the body from BuildRequestBody, takes the
 * first text block from the reply and reads token usage. The streaming overload builds the same
 * body with stream set, reads the response line by line and forwards each text delta to the
 * progress sink, with no retry. Both paths share the HttpClient, API key, model id, prompt builder
 * and page chunker that the constructor sets once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Simple.FileFunctions;

namespace Simple.OCRLlm;

// Anthropic reports usage as input_tokens/output_tokens rather than the
// prompt_tokens/completion_tokens scheme the OpenAI-compatible providers use.

public class ClaudeProvider : ILlmProvider, IStreamingLlmProvider
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    /// <summary>
    /// Sent as the model field of every request body, and also used by MaxOutputTokens to pick the
    /// output budget.
    /// </summary>
    private readonly string _modelName;
    private readonly IPromptBuilder _promptBuilder;
    private readonly IPageChunker _pageChunker;

    public string Name => "Claude";

    /// <summary>
    /// Converts the enum through GetModelName, so an undefined enum value throws before any field
    /// is assigned.
    /// </summary>
    public ClaudeProvider(
        HttpClient httpClient,
        string apiKey,
        ClaudeModel model,
        IPromptBuilder promptBuilder,
        IPageChunker pageChunker)
        : this(httpClient, apiKey, model.GetModelName(), promptBuilder, pageChunker)
    {
    }

    /// <remarks>
    /// The string form exists for configurable (wizard) models, where the model id is a
    /// free-text setting rather than one of the three known enum members. The string is
    /// sent verbatim to the API.
    /// </remarks>
    public ClaudeProvider(
        HttpClient httpClient,
        string apiKey,
        string model,
        IPromptBuilder promptBuilder,
        IPageChunker pageChunker)
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
        _modelName = model;
        _promptBuilder = promptBuilder;
        _pageChunker = pageChunker;
    }

    /// <summary>
    /// Each attempt overwrites the two counters, so the response reports the usage of the attempt
    /// whose text LlmRetry returned rather than a total across retries. RawContent and JsonContent
    /// both hold the fence-stripped text.
    /// </summary>
    public async Task<LlmResponse> AnalyzeAsync(
        LlmRequest request,
        CancellationToken cancellationToken)
    {
        var promptTokens = 0;
        var completionTokens = 0;

        var content = await LlmRetry.ExecuteWithJsonRetryAsync(
            async () =>
            {
                var (text, input, output) = await CallClaudeAsync(request, cancellationToken);
                promptTokens = input;
                completionTokens = output;
                return text;
            },
            request.RequireJson);

        return new LlmResponse
        {
            JsonContent = content,
            RawContent = content,
            PromptTokens = promptTokens,
            CompletionTokens = completionTokens
        };
    }

    /// <summary>
    /// Deserializes with System.Text.Json defaults, so property names must match ExtractionResult
    /// case-sensitively; this relies on the text having passed the JSON check, which only happens
    /// while RequireJson is true.
    /// </summary>
    public async Task<IList<FieldValuePair>> AnalyzeFieldsAsync(
        LlmRequest request,
        CancellationToken cancellationToken)
    {
        var response = await AnalyzeAsync(request, cancellationToken);

        var extraction =
            JsonSerializer.Deserialize<ExtractionResult>(response.JsonContent);

        return extraction.Fields;
    }

    private async Task<(string Text, int InputTokens, int OutputTokens)> CallClaudeAsync(
        LlmRequest request,
        CancellationToken token)
    {
        // Used here only in the max_tokens messages; BuildRequestBody computes the same value for
        // the body itself.
        var maxTokens = MaxOutputTokens(_modelName);

        using var httpRequest = new HttpRequestMessage(
            HttpMethod.Post,
            "https://api.anthropic.com/v1/messages");

        // Headers are set on each request message rather than on the shared HttpClient, so the
        // client can be used by other callers.
        httpRequest.Headers.Add("x-api-key", _apiKey);
        httpRequest.Headers.Add("anthropic-version", "2023-06-01");

        httpRequest.Content = new StringContent(
            BuildRequestBody(request, false),
            Encoding.UTF8,
            "application/json");

        // The body is read before the status check so the error can include the provider's
        // message, or the raw body when ProviderErrorMessage.TryGet returns null.
        var resp = await _httpClient.SendAsync(httpRequest, token);
        var json = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
        {
            // Wrapping the status in LlmHttpStatusException lets LlmRetry retry 5xx, 408 and 429
            // responses while letting other statuses, such as 401, fail at once.
            throw new LlmHttpStatusException(
                $"Anthropic request failed ({(int)resp.StatusCode} {resp.StatusCode}): {ProviderErrorMessage.TryGet(json) ?? json}",
                resp.StatusCode);
        }

        using var doc = JsonDocument.Parse(json);

        string text = null;

        // Only the first block of type "text" is kept. Other block types are skipped, and any
        // later text blocks are ignored.
        foreach (var block in doc.RootElement.GetProperty("content").EnumerateArray())
        {
            if (block.TryGetProperty("type", out var type) &&
                type.GetString() == "text" &&
                block.TryGetProperty("text", out var t))
            {
                text = t.GetString();
                break;
            }
        }

        // A reply cut off at max_tokens is an error only when it carries no text at all. Partial
        // text is logged and still returned to LlmRetry, whose JSON check applies when RequireJson
        // is set.
        if (doc.RootElement.TryGetProperty("stop_reason", out var stopReason) &&
            stopReason.GetString() == "max_tokens")
        {
            if (text == null)
            {
                // InvalidOperationException is not transient in LlmRetry, so this propagates
                // without another attempt.
                throw new InvalidOperationException(
                    $"Claude used its entire {maxTokens}-token response budget before producing an answer. Send less text in one request.");
            }

            Diag.Warn($"Claude's response was cut off at its {maxTokens}-token limit and is incomplete.");
        }

        if (text == null)
        {
            throw new InvalidOperationException(
                "Claude response contained no text content block.");
        }

        // Anthropic's usage field names are passed in, so the shared reader can serve providers
        // that use other names.
        var (input, output) = TokenUsageReader.TryGet(
            doc.RootElement, "usage", "input_tokens", "output_tokens");

        return (text, input, output);
    }

    /// <summary>
    /// The Messages API body: the prompt, the first chunk of page images, and whether to stream.
    /// </summary>
    private string BuildRequestBody(LlmRequest request, bool stream)
    {
        // The built prompt is always the first content entry, and any images follow it in page
        // order.
        var content = new List<object>
        {
            new
            {
                type = "text",
                text = _promptBuilder.Build(request)
            }
        };

        // Only the first chunk is sent. With DefaultPageChunker(5) and 12 pages, the chunks are 5,
        // 5 and 2 pages, so only pages 1 to 5 go out. Null Images becomes an empty list, so the
        // request is text only.
        foreach (var chunk in _pageChunker.Chunk(
                     request.Images ?? new List<PageImage>()).Take(1))
        {
            foreach (var page in chunk)
            {
                content.Add(new
                {
                    type = "image",
                    source = new
                    {
                        type = "base64",
                        media_type = page.MimeType,
                        data = Convert.ToBase64String(page.ImageBytes)
                    }
                });
            }
        }

        var maxTokens = MaxOutputTokens(_modelName);

        // The anonymous type's property names serialize as written and form the API's field names;
        // the shorthand `stream` becomes a "stream" boolean.
        var requestBody = new
        {
            model = _modelName,
            max_tokens = maxTokens,
            stream,
            messages = new object[]
            {
                new
                {
                    role = "user",
                    content
                }
            }
        };

        return JsonSerializer.Serialize(requestBody);
    }

    /// <remarks>
    /// Older models cap output at 4096 tokens, which is why the budget is chosen per model.
    /// </remarks>
    private static int MaxOutputTokens(string model)
    {
        // Matching is a case-insensitive prefix match, so "CLAUDE-3-OPUS-latest" gets 4096, while
        // "claude-3-5-sonnet" does not start with "claude-3-sonnet" and gets 8192. A null or empty
        // id also gets 8192.
        if (!string.IsNullOrEmpty(model))
        {
            foreach (var old in new[] { "claude-3-opus", "claude-3-sonnet", "claude-3-haiku" })
            {
                if (model.StartsWith(old, StringComparison.OrdinalIgnoreCase))
                    return 4096;
            }
        }

        return 8192;
    }

    /// <summary>
    /// Builds the same body with stream set to true, plus an extra beta header. The caller owns and
    /// disposes the returned message.
    /// </summary>
    private HttpRequestMessage BuildStreamingRequest(LlmRequest request)
    {
        return new HttpRequestMessage(
            HttpMethod.Post,
            "https://api.anthropic.com/v1/messages")
        {
            Content = new StringContent(BuildRequestBody(request, true), Encoding.UTF8, "application/json"),
            Headers =
            {
                { "x-api-key", _apiKey },
                { "anthropic-version", "2023-06-01" },
                { "anthropic-beta", "messages-streaming" }
            }
        };
    }

    /// <summary>
    /// The streaming path skips LlmRetry entirely. The text is neither checked as JSON nor
    /// fence-stripped, and the token counts stay at zero.
    /// </summary>
    public async Task<LlmResponse> AnalyzeAsync(
        LlmRequest request,
        IProgress<StreamingChunkEventArgs> progress,
        CancellationToken cancellationToken)
    {
        return await AnalyzeStreamingInternalAsync(
            request,
            progress,
            cancellationToken);
    }

    private async Task<LlmResponse> AnalyzeStreamingInternalAsync(
        LlmRequest request,
        IProgress<StreamingChunkEventArgs> progress,
        CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();

        using var httpRequest = BuildStreamingRequest(request);

        // ResponseHeadersRead returns once headers arrive, so the body can be read while the
        // server is still sending it.
        using var response = await _httpClient.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // Unlike CallClaudeAsync, a failed status here throws a plain HttpRequestException without
        // the provider's error message.
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync();
        using var reader = new System.IO.StreamReader(stream);

        // Cancellation is checked only between lines, because ReadLineAsync is not given the
        // token.
        while (!reader.EndOfStream &&
               !cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync();

            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Event-name lines and any other non-data lines are skipped; only "data:" payloads
            // carry JSON.
            if (!line.StartsWith("data:"))
                continue;

            // Drops the five-character "data:" prefix and the space after it.
            var payload = line.Substring(5).Trim();

            // A "[DONE]" payload ends the loop early; otherwise it runs until the end of the
            // stream.
            if (payload == "[DONE]")
                break;

            var chunk = TryExtractText(payload);

            if (string.IsNullOrEmpty(chunk))
                continue;

            builder.Append(chunk);

            // Each non-empty delta is reported as soon as it arrives, with IsComplete false.
            progress?.Report(
                new StreamingChunkEventArgs
                {
                    Text = chunk,
                    IsComplete = false
                });
        }

        // Throws OperationCanceledException instead of returning the partial text collected before
        // cancellation.
        cancellationToken.ThrowIfCancellationRequested();

        // The single completion report is sent only after the stream ends normally, and its Text
        // is empty.
        progress?.Report(
            new StreamingChunkEventArgs
            {
                IsComplete = true,
                Text = string.Empty
            });

        return new LlmResponse
        {
            RawContent = builder.ToString(),
            JsonContent = builder.ToString()
        };
    }

    /// <summary>
    /// Returns delta.text when present. Events without it, and payloads that fail to parse or whose
    /// delta is not an object, all give null, so the caller skips them.
    /// </summary>
    private static string TryExtractText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("delta", out var delta) &&
                delta.TryGetProperty("text", out var text))
            {
                return text.GetString();
            }
        }
        catch
        {
        }

        return null;
    }
}
