/*
 * Turns a document stream into structured data. The loader produces page images, the OCR provider
 * can add text, and both go to the LLM provider in one request. The JSON in the reply passes
 * through JsonCleaner and is deserialized either into a type the caller chooses or into a flat
 * string-to-string dictionary. Both public methods follow the same order: load, optional OCR,
 * analyze, clean, deserialize. The three injected collaborators are shared across calls, and no
 * per-call state is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.OCRLlm
{
    public class LlmFormRecognizer : IFormRecognizer
    {
        private readonly IDocumentLoader _loader;
        private readonly IOcrProvider _ocrProvider;
        private readonly ILlmProvider _llmProvider;

        public LlmFormRecognizer(IDocumentLoader loader, IOcrProvider ocrProvider, ILlmProvider llmProvider)
        {
            _loader = loader;
            _ocrProvider = ocrProvider;
            _llmProvider = llmProvider;
        }

        /// <summary>
        /// Used by the typed path so JSON property names match the target type's properties
        /// regardless of letter case, e.g. "invoiceNumber" fills InvoiceNumber.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public async Task<TForm> RecognizeAsync<TForm>(string prompt, Stream documentStream, DocumentAnalysisMode mode, CancellationToken cancellationToken)
        {
            var document = await _loader.LoadAsync(documentStream, cancellationToken);
            OcrDocument ocrPages = null;
            // OCR runs only when the mode is not VisionOnly and a provider was supplied; otherwise
            // OcrDocument and ExtractedText stay null and the model sees only the images.
            if (mode != DocumentAnalysisMode.VisionOnly && _ocrProvider != null)
            {
                ocrPages = await _ocrProvider.ExtractTextAsync(document, cancellationToken);
            }

            // ExtractedText joins the page texts with newlines, so pages "A" and "B" become "A", a
            // newline, then "B".
            var request = new LlmRequest
            {
                Prompt = prompt,
                Mode = mode,
                Images = document.Pages,
                OcrDocument = ocrPages,
                ExtractedText = ocrPages == null ? null : string.Join(Environment.NewLine, ocrPages.Pages.Select(x => x.Text))
            };

            var response = await _llmProvider.AnalyzeAsync(request, cancellationToken);
            var cleanedJson = JsonCleaner.Clean(response.JsonContent);
            return JsonSerializer.Deserialize<TForm>(cleanedJson, JsonOptions);
        }

        public async Task<System.Collections.Generic.IDictionary<string, string>> RecognizeDynamicAsync(string prompt, Stream documentStream, DocumentAnalysisMode mode, CancellationToken cancellationToken)
        {
            var document = await _loader.LoadAsync(documentStream, cancellationToken);
            OcrDocument ocrPages = null;
            if (mode != DocumentAnalysisMode.VisionOnly && _ocrProvider != null)
            {
                ocrPages = await _ocrProvider.ExtractTextAsync(document, cancellationToken);
            }

            var request = new LlmRequest
            {
                Prompt =
                    prompt +
                    Environment.NewLine +
                    Environment.NewLine +
                    "Return ONLY a JSON object where the property name is the field name and the property value is the extracted value.",

                Mode = mode,
                Images = document.Pages,
                OcrDocument = ocrPages,
                ExtractedText = ocrPages == null ? null : string.Join(Environment.NewLine, ocrPages.Pages.Select(x => x.Text))
            };

            var response = await _llmProvider.AnalyzeAsync(request, cancellationToken);
            var cleanedJson = JsonCleaner.Clean(response.JsonContent);

            // Uses the default serializer options, and every JSON value must be a string; a
            // literal null reply yields an empty dictionary instead of null.
            return JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(cleanedJson)
                   ?? new System.Collections.Generic.Dictionary<string, string>();
        }
    }
}
