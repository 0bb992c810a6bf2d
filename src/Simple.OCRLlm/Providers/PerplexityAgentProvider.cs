/*
 * Sends an extraction request to the Perplexity agent endpoint as one user message that combines
 * the built prompt text with base64 data-URL images, and returns the first output_text in the
 * reply. AnalyzeAsync wraps the HTTP call in LlmRetry, passing the request's RequireJson flag and
 * a count of 3. AnalyzeFieldsAsync reuses AnalyzeAsync and deserializes its JSON into an
 * ExtractionResult. The prompt builder and page chunker decide which text and images are sent, and
 * the caller-supplied HttpClient and API key are used for every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.OCRLlm
{
    public class PerplexityAgentProvider : ILlmProvider
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        private readonly string _model;
        private readonly IPromptBuilder _promptBuilder;
        private readonly IPageChunker _pageChunker;

        public string Name => "Perplexity";

        public PerplexityAgentProvider(HttpClient httpClient, string apiKey, IPromptBuilder promptBuilder, IPageChunker pageChunker, string model = "openai/gpt-5-mini")
        {
            _httpClient = httpClient;
            _apiKey = apiKey;
            _model = model;
            _promptBuilder = promptBuilder;
            _pageChunker = pageChunker;
        }

        public async Task<LlmResponse> AnalyzeAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            // The lambda captures these and overwrites them on each attempt, so the returned
            // counts come from the last call that completed, not a sum over retries.
            int promptTokens = 0;
            int completionTokens = 0;

            var jsonContent = await LlmRetry.ExecuteWithJsonRetryAsync(async () =>
            {
                var (content, pt, ct) = await CallAgentApiAsync(request, cancellationToken);
                promptTokens = pt;
                completionTokens = ct;
                return content;
            }, request.RequireJson, 3);

            return new LlmResponse
            {
                JsonContent = jsonContent,
                RawContent = jsonContent,
                PromptTokens = promptTokens,
                CompletionTokens = completionTokens
            };
        }

        public async Task<IList<FieldValuePair>> AnalyzeFieldsAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            var response = await AnalyzeAsync(request, cancellationToken);
            // Uses the default, case-sensitive serializer options, so property names in the reply
            // must match the JSON names of ExtractionResult exactly.
            var result = JsonSerializer.Deserialize<ExtractionResult>(response.JsonContent);
            return result.Fields;
        }

        private async Task<(string Content, int PromptTokens, int CompletionTokens)> CallAgentApiAsync(LlmRequest request, CancellationToken token)
        {
            var inputItems = new List<object>
            {
                new { type = "input_text", text = _promptBuilder.Build(request) }
            };

            // Only the first chunk returned by the page chunker is attached; a null image list is
            // treated as empty, which leaves a text-only message.
            foreach (var page in _pageChunker.Chunk(request.Images ?? new List<PageImage>()).Take(1))
            {
                foreach (var image in page)
                {
                    inputItems.Add(new
                    {
                        type = "input_image",
                        image_url = $"data:{image.MimeType};base64,{Convert.ToBase64String(image.ImageBytes)}"
                    });
                }
            }

            var payload = new
            {
                model = _model,
                input = new object[]
                {
                    new
                    {
                        role = "user",
                        content = inputItems
                    }
                }
            };

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.perplexity.ai/v1/agent");
            httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
            httpRequest.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(httpRequest, token);
            var responseText = await response.Content.ReadAsStringAsync();
            // A non-success status throws LlmHttpStatusException carrying the status code, with
            // the provider's error message when ProviderErrorMessage can extract one and the raw
            // body otherwise.
            if (!response.IsSuccessStatusCode)
            {
                throw new LlmHttpStatusException(
                    $"Perplexity request failed ({(int)response.StatusCode} {response.StatusCode}): {ProviderErrorMessage.TryGet(responseText) ?? responseText}",
                    response.StatusCode);
            }

            using var doc = JsonDocument.Parse(responseText);
            string outputText = null;
            // Scans the output items for the first of type message, then for its first content
            // part of type output_text; both loops stop once text is found.
            if (doc.RootElement.TryGetProperty("output", out var output))
            {
                foreach (var item in output.EnumerateArray())
                {
                    if (item.TryGetProperty("type", out var typeEl) && typeEl.GetString() == "message"
                        && item.TryGetProperty("content", out var contentArray))
                    {
                        foreach (var content in contentArray.EnumerateArray())
                        {
                            if (content.TryGetProperty("type", out var ct) && ct.GetString() == "output_text"
                                && content.TryGetProperty("text", out var txt))
                            {
                                outputText = txt.GetString();
                                break;
                            }
                        }
                    }

                    if (outputText != null)
                    {
                        break;
                    }
                }
            }

            // A reply without such text throws, so callers never receive null content.
            if (outputText == null)
            {
                throw new InvalidOperationException("Perplexity Agent API response contained no output_text content.");
            }

            // Token counts are read from usage.input_tokens and usage.output_tokens through
            // TokenUsageReader.
            var (inputTokens, outputTokens) = TokenUsageReader.TryGet(doc.RootElement, "usage", "input_tokens", "output_tokens");
            return (outputText, inputTokens, outputTokens);
        }

    }
}
