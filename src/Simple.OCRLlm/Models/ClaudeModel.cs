/*
 * Maps each of the three Claude enum members to the model id string sent to the API. Any other
 * value, such as an out-of-range cast integer, throws ArgumentOutOfRangeException.
 */
using System;
namespace Simple.OCRLlm;

public enum ClaudeModel
{
    ClaudeSonnet5,
    ClaudeOpus5,
    ClaudeHaiku45
}

public static class ClaudeModelExtensions
{
    public static string GetModelName(this ClaudeModel model)
    {
        switch (model)
        {
            case ClaudeModel.ClaudeSonnet5:
                return "claude-sonnet-5";

            case ClaudeModel.ClaudeOpus5:
                return "claude-opus-5";

            case ClaudeModel.ClaudeHaiku45:
                return "claude-haiku-4-5";

            default:
                throw new ArgumentOutOfRangeException(nameof(model));
        }
    }
}
