using System.Text.Json;

namespace Simple.OCRLlm
{
    /// <summary>Extracts prompt / completion token counts from a provider response that reports a usage object; yields zeros when usage is absent or non-numeric.</summary>
    internal static class TokenUsageReader
    {
        /// <summary>Reads prompt + completion tokens from the named usage object on <paramref name="root"/>; (0, 0) when the property is missing.</summary>
        public static (int PromptTokens, int CompletionTokens) TryGet(JsonElement root, string usagePropertyName, string promptPropertyName, string completionPropertyName)
        {
            // The root must be a JSON object, or TryGetProperty throws. A usage value that is
            // present but not an object also yields zeros.
            if (!root.TryGetProperty(usagePropertyName, out JsonElement usage) || usage.ValueKind != JsonValueKind.Object)
            {
                return (0, 0);
            }

            return (GetIntOrZero(usage, promptPropertyName), GetIntOrZero(usage, completionPropertyName));
        }

        private static int GetIntOrZero(JsonElement usage, string propertyName)
        {
            // Fractions and values outside Int32 fail TryGetInt32, so 12.5 or 3000000000 count as
            // 0.
            return usage.TryGetProperty(propertyName, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : 0;
        }
    }
}
