/*
 * Declares the abstractions for LLM-based document analysis: loading a stream into a document
 * image, extracting OCR text, splitting pages into groups, building a prompt string from a
 * request, and calling a provider either plainly or with streamed progress, looked up by name
 * through a factory. IFormRecognizer takes a prompt, a document stream and an analysis mode, and
 * returns either a typed form or a string dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.OCRLlm
{
    public interface ILlmProvider
    {
        string Name { get; }
        Task<LlmResponse> AnalyzeAsync(LlmRequest request, CancellationToken cancellationToken);
        Task<IList<FieldValuePair>> AnalyzeFieldsAsync(LlmRequest request, CancellationToken cancellationToken);
    }

    public interface ILlmProviderFactory
    {
        ILlmProvider GetProvider(string providerName);
    }

    public enum DocumentAnalysisMode
    {
        OcrOnly,
        VisionOnly,
        Hybrid
    }

    public interface IDocumentLoader
    {
        Task<DocumentImage> LoadAsync(Stream stream, CancellationToken cancellationToken);
    }

    public interface IOcrProvider
    {
        Task<OcrDocument> ExtractTextAsync(DocumentImage document, CancellationToken cancellationToken);
    }

    public interface IStreamingLlmProvider
    {
        Task<LlmResponse> AnalyzeAsync(LlmRequest request, IProgress<StreamingChunkEventArgs> progress, CancellationToken cancellationToken);
    }

    public interface IPageChunker
    {
        /// <summary>
        /// Returns groups of pages, and a caller may use only some of them: GeminiProvider sends
        /// just the first group.
        /// </summary>
        IList<IList<PageImage>> Chunk(IList<PageImage> pages);
    }

    public interface IPromptBuilder
    {
        string Build(LlmRequest request);
    }

    public interface IFormRecognizer
    {
        Task<TForm> RecognizeAsync<TForm>(string prompt, Stream documentStream, DocumentAnalysisMode mode, CancellationToken cancellationToken);
        Task<IDictionary<string, string>> RecognizeDynamicAsync(string prompt, Stream documentStream, DocumentAnalysisMode mode, CancellationToken cancellationToken);
    }
}
