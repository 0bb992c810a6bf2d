/*
 * Carries a provider's answer text along with prompt and completion token counts.
 */
namespace Simple.OCRLlm;

public class LlmResponse
{
    public string RawContent { get; set; }

    public string JsonContent { get; set; }

    public int PromptTokens { get; set; }

    public int CompletionTokens { get; set; }
}
