using System.Text.Json;

namespace Simple.OCRLlm
{
    /// <summary>Serializes an <see cref="OcrDocument"/> to and from JSON.</summary>
    public static class OcrJsonSerializer
    {
        /// <summary>
        /// One shared options instance, reused by both directions so serializer metadata is built
        /// once rather than per call.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        /// <summary>Serializes the document to formatted JSON.</summary>
        public static string ToJson(OcrDocument document)
        {
            return JsonSerializer.Serialize(document, Options);
        }

        /// <summary>Deserializes an <see cref="OcrDocument"/> from JSON.</summary>
        public static OcrDocument FromJson(string json)
        {
            // Only indentation is customised, so property names match case-sensitively. Malformed
            // JSON throws, and the literal null yields null.
            return JsonSerializer.Deserialize<OcrDocument>(json, Options);
        }
    }
}
