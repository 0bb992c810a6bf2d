/*
 * Builds the prompt text as indented JSON holding the prompt, the extracted text and the mode,
 * followed by an instruction to answer in bare JSON.
 */
using System.Text.Json;

namespace Simple.OCRLlm;

public sealed class ClaudeDocumentContext
{
    public string Prompt { get; set; }

    public string ExtractedText { get; set; }

    public DocumentAnalysisMode Mode { get; set; }
}

public sealed class ClaudePromptBuilder : IPromptBuilder
{
    public string Build(LlmRequest request)
    {
        var context = new ClaudeDocumentContext
        {
            Prompt = request.Prompt,
            ExtractedText = request.ExtractedText,
            Mode = request.Mode
        };

        // With default options, Mode serializes as its numeric enum value, and null prompt or text
        // fields are written as null.
        return JsonSerializer.Serialize(
            context,
            new JsonSerializerOptions
            {
                WriteIndented = true
            }) + System.Environment.NewLine + "Return valid JSON only. No markdown. No code fences.";
    }
}
