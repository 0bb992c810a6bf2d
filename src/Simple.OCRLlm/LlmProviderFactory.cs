/*
 * Builds a name-keyed lookup of language-model providers and implements one provider that posts a
 * chat-completions style JSON request over HTTP. AnalyzeAsync wraps a single HTTP call in LlmRetry
 * and keeps the token counts of the last call that ran, and AnalyzeFieldsAsync deserializes that
 * answer into fields. Each call sends the built prompt first, then the images of the first page
 * chunk as base64 data URLs, and reads the answer from the first choice's message content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Simple.OCRLlm
{
    public class LlmProviderFactory : ILlmProviderFactory
    {
        /// <summary>
        /// Keyed by each provider's Name using the default string comparer, so lookups are ordinal
        /// and case-sensitive.
        /// </summary>
        private readonly IDictionary<string, ILlmProvider> _providers;

        public LlmProviderFactory(IEnumerable<ILlmProvider> providers)
        {
            // ToDictionary throws if two providers report the same Name, so provider names must be
            // unique.
            _providers = providers.ToDictionary(x => x.Name);
        }

        public ILlmProvider GetProvider(string providerName)
        {
            // An unknown name throws KeyNotFoundException rather than returning null.
            return _providers[providerName];
        }
    }

    public class OpenAiProvider : ILlmProvider
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        private readonly string _model;
        private readonly IPromptBuilder _promptBuilder;
        private readonly IPageChunker _pageChunker;
        private readonly string _baseUrl;
        /// <summary>
        /// Name of the JSON key that carries the token limit in the request body.
        /// </summary>
        private readonly string _maxTokensParam;
        /// <summary>
        /// When true, the request body gets an extra disable_search flag.
        /// </summary>
        private readonly bool _disableSearch;
        /// <summary>
        /// Selects an api-key header instead of a Bearer Authorization header when a key is
        /// present.
        /// </summary>
        private readonly bool _useApiKeyHeader;

        public string Name { get; }
        public OpenAiProvider(
            HttpClient httpClient,
            string apiKey,
            IPromptBuilder promptBuilder,
            IPageChunker pageChunker,
            string model = "gpt-5.6-sol",
            string baseUrl = "https://api.openai.com/v1/chat/completions",
            string name = "OpenAI",
            string maxTokensParam = "max_tokens",
            bool disableSearch = false,
            bool useApiKeyHeader = false)
        {
            _httpClient = httpClient;
            _apiKey = apiKey;
            _model = model;
            _promptBuilder = promptBuilder;
            _pageChunker = pageChunker;
            _baseUrl = baseUrl;
            this.Name = name;
            _maxTokensParam = maxTokensParam;
            _disableSearch = disableSearch;
            _useApiKeyHeader = useApiKeyHeader;
        }

        public async System.Threading.Tasks.Task<LlmResponse> AnalyzeAsync(LlmRequest request, System.Threading.CancellationToken cancellationToken)
        {
            // Tokens are recorded per successful call, so a retried answer is not counted twice.
            int promptTokens = 0, completionTokens = 0;
            string jsonContent = await LlmRetry.ExecuteWithJsonRetryAsync(async () =>
            {
                var (json, prompt, completion) = await CallOpenAiAsync(request, cancellationToken);
                promptTokens = prompt;
                completionTokens = completion;
                return json;
            }, request.RequireJson, 3);

            // JsonContent and RawContent hold the same string, so no separate raw text is kept.
            return new LlmResponse { JsonContent = jsonContent, RawContent = jsonContent, PromptTokens = promptTokens, CompletionTokens = completionTokens };
        }

        public async System.Threading.Tasks.Task<System.Collections.Generic.IList<FieldValuePair>> AnalyzeFieldsAsync(LlmRequest request, System.Threading.CancellationToken cancellationToken)
        {
            var response = await AnalyzeAsync(request, cancellationToken);
            // Default serializer options are case-sensitive, so the answer must use the property
            // name Fields exactly as declared.
            var result = System.Text.Json.JsonSerializer.Deserialize<ExtractionResult>(response.JsonContent);
            return result.Fields;
        }

        private async System.Threading.Tasks.Task<(string Json, int PromptTokens, int CompletionTokens)> CallOpenAiAsync(LlmRequest request, System.Threading.CancellationToken token)
        {
            // The prompt text is always the first content part, and any images follow it in chunk
            // order.
            var contentList = new System.Collections.Generic.List<object>
            {
                new { type = "text", text = _promptBuilder.Build(request) }
            };

            // Only the first chunk of page images is sent.
            foreach (var chunk in _pageChunker.Chunk(request.Images ?? new System.Collections.Generic.List<Simple.OCRLlm.PageImage>()).Take(1))
            {
                foreach (var page in chunk)
                {
                    // Each page becomes a data URL built from its MimeType and base64 bytes, for
                    // example data:image/png;base64,...
                    contentList.Add(new
                    {
                        type = "image_url",
                        image_url = new
                        {
                            url = "data:" + page.MimeType + ";base64," + System.Convert.ToBase64String(page.ImageBytes),
                        },
                    });
                }
            }

            // The token-limit key is configurable while its value stays 4096, and messages holds a
            // single user turn.
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                ["model"] = _model,
                [_maxTokensParam] = 4096,
                ["messages"] = new[]
                {
                    new { role = "user", content = contentList }
                }
            };

            // Without the flag, the key is left out of the body entirely.
            if (_disableSearch) body["disable_search"] = true;

            var httpRequest = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, _baseUrl);
            // A null or empty key sends the request with no credentials header at all.
            if (!string.IsNullOrEmpty(_apiKey))
            {
                if (_useApiKeyHeader)
                    httpRequest.Headers.Add("api-key", _apiKey);
                else
                    httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
            }

            httpRequest.Content = new System.Net.Http.StringContent(
                System.Text.Json.JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/json");

            var response = await _httpClient.SendAsync(httpRequest, token);
            // The body is read before the status check so that an error response's text can go
            // into the exception.
            var resultString = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The message prefers the provider's extracted error text and falls back to the
                // raw body, and the status code travels with the exception.
                throw new LlmHttpStatusException(string.Format(
                    "{0} request failed ({1} {2}): {3}",
                    this.Name,
                    (int)response.StatusCode,
                    response.StatusCode,
                    ProviderErrorMessage.TryGet(resultString) ?? resultString), response.StatusCode);
            }

            using var doc = System.Text.Json.JsonDocument.Parse(resultString);
            // GetProperty throws KeyNotFoundException if choices, message or content is missing,
            // and indexing [0] fails on an empty choices array.
            var text = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
            // Token counts come from the prompt_tokens and completion_tokens fields of the usage
            // object.
            var usage = TokenUsageReader.TryGet(doc.RootElement, "usage", "prompt_tokens", "completion_tokens");
            return (text, usage.PromptTokens, usage.CompletionTokens);
        }
    }
}
