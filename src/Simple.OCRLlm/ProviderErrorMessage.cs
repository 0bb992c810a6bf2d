using System.Text.Json;

namespace Simple.OCRLlm
{
    /// <summary>Extracts a readable error string from a provider's JSON error envelope, or null if the response isn't one.</summary>
    internal static class ProviderErrorMessage
    {
        /// <summary>Returns a readable message from a provider's JSON error envelope, prefixed with the error type or status when present; null if not an error envelope.</summary>
        public static string TryGet(string json)
        {
            // Any failure lands in the catch and returns null. That covers unparseable or null
            // input, a non-object root, and a message, type or status that isn't a string.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("error", out JsonElement err))
                {
                    if (err.ValueKind != JsonValueKind.Object)
                    {
                        // A non-object error, such as a plain string, is returned as its raw text.
                        return err.ToString();
                    }

                    string inner = err.TryGetProperty("message", out JsonElement msg) ? msg.GetString() : null;
                    // "type" takes precedence over "status" when both are present.
                    string type = err.TryGetProperty("type", out JsonElement t) ? t.GetString()
                        : err.TryGetProperty("status", out JsonElement st) ? st.GetString() : null;
                    // For example, type "invalid_request" with message "bad" gives
                    // "[invalid_request] bad".
                    return string.IsNullOrEmpty(type) ? inner : "[" + type + "] " + inner;
                }
            }
            catch
            {
                // not an error envelope
            }

            return null;
        }
    }
}
