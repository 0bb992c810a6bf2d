/*
 * Removes every markdown code-fence marker, including ones inside the text, then trims whitespace
 * from both ends.
 */
using System;

namespace Simple.OCRLlm;

public static class JsonCleaner
{
    public static string Clean(string json)
    {
        return json
            .Replace("```json", string.Empty)
            .Replace("```", string.Empty)
            .Trim();
    }
}
