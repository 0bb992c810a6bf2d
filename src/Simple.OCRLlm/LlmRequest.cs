using System.Collections.Generic;

namespace Simple.OCRLlm;

/// <summary>
/// Input for one LLM call. ClaudePromptBuilder sends only Prompt, ExtractedText and Mode, never
/// Images or OcrDocument.
/// </summary>
public class LlmRequest
{
    public string Prompt { get; set; }

    public string ExtractedText { get; set; }

    public IList<PageImage> Images { get; set; }

    public OcrDocument OcrDocument { get; set; }

    public DocumentAnalysisMode Mode { get; set; }

    /// <summary>
    /// Whether the caller needs the response to be valid JSON. A plain-text
    /// answer (an email, a sentence, a table) is neither, and must not be
    /// rejected for it.
    /// </summary>
    public bool RequireJson { get; set; } = true;
}
