/*
 * Sends an LlmRequest to the Gemini generateContent REST endpoint and returns the reply text with
 * token counts. AnalyzeAsync wraps CallGeminiAsync in LlmRetry.ExecuteWithJsonRetryAsync, passing
 * request.RequireJson and 3, and captures token counts through closure variables. CallGeminiAsync
 * builds one user message from the built prompt and the images of the first page chunk. It posts
 * this with the API key in the query string and reads the text of the first candidate's first
 * part. AnalyzeFieldsAsync deserializes that text as an ExtractionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.OCRLlm
{
    public class GeminiProvider : ILlmProvider
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        private readonly string _model;
        private readonly IPromptBuilder _promptBuilder;
        private readonly IPageChunker _pageChunker;

        public string Name => "Gemini";

        public GeminiProvider(
            HttpClient httpClient, 
            string apiKey, 
            IPromptBuilder promptBuilder, 
            IPageChunker pageChunker, 
            string model = "gemini-3.7-flash")
        {
            _httpClient = httpClient;
            _apiKey = apiKey;
            _model = model;
            _promptBuilder = promptBuilder;
            _pageChunker = pageChunker;
        }

        public async Task<LlmResponse> AnalyzeAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            int promptTokens = 0;
            int completionTokens = 0;

            string jsonResponse = await LlmRetry.ExecuteWithJsonRetryAsync(async () =>
            {
                var call = await CallGeminiAsync(request, cancellationToken);
                // Each attempt overwrites these values, so the response carries the counts of the
                // last attempt that ran.
                promptTokens = call.prompt;
                completionTokens = call.completion;
                return call.text;
            }, request.RequireJson, 3);

            // JsonContent and RawContent hold the same unparsed reply text.
            return new LlmResponse
            {
                JsonContent = jsonResponse,
                RawContent = jsonResponse,
                PromptTokens = promptTokens,
                CompletionTokens = completionTokens
            };
        }

        public async Task<IList<FieldValuePair>> AnalyzeFieldsAsync(LlmRequest request, CancellationToken cancellationToken)
        {
            var response = await AnalyzeAsync(request, cancellationToken);
            // This expects the reply to be a serialized ExtractionResult. Malformed JSON makes
            // System.Text.Json throw JsonException.
            var extractionResult = JsonSerializer.Deserialize<ExtractionResult>(response.JsonContent);
            return extractionResult.Fields;
        }

        private async Task<(string text, int prompt, int completion)> CallGeminiAsync(LlmRequest request, CancellationToken token)
        {
            var contentParts = new List<object>();
            contentParts.Add(new { text = _promptBuilder.Build(request) });

            // A null Images list becomes empty, so a text-only request still goes through the
            // chunker. Only the first chunk is sent: if the chunker split 12 pages into groups of
            // 5, pages 6 to 12 would be left out.
            var allChunks = _pageChunker.Chunk(request.Images ?? new List<PageImage>());
            var firstChunk = allChunks.Take(1);
            foreach (var chunk in firstChunk)
            {
                foreach (var image in chunk)
                {
                    // Each image goes inline as base64 with its MIME type, after the prompt and in
                    // chunk order.
                    contentParts.Add(new
                    {
                        inline_data = new
                        {
                            mime_type = image.MimeType,
                            data = Convert.ToBase64String(image.ImageBytes)
                        }
                    });
                }
            }

            var payload = new
            {
                contents = new[]
                {
                    new { role = "user", parts = contentParts }
                }
            };

            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:generateContent?key={_apiKey}";

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
            };

            var resp = await _httpClient.SendAsync(httpRequest, token);
            // The body is read before the status check so the exception can include the provider's
            // error message, or the raw body when none is extracted.
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                throw new LlmHttpStatusException(
                    $"Gemini request failed ({(int)resp.StatusCode} {resp.StatusCode}): {ProviderErrorMessage.TryGet(body) ?? body}",
                    resp.StatusCode);
            }

            using (var doc = JsonDocument.Parse(body))
            {
                // A missing property throws KeyNotFoundException from GetProperty, and an empty
                // candidates or parts array throws from the indexer.
                var text = doc.RootElement
                    .GetProperty("candidates")[0]
                    .GetProperty("content")
                    .GetProperty("parts")[0]
                    .GetProperty("text")
                    .GetString();
                var (prompt, completion) = TokenUsageReader.TryGet(doc.RootElement, "usageMetadata", "promptTokenCount", "candidatesTokenCount");
                return (text, prompt, completion);
            }
        }
    }
}
