/*
 * Data shapes for translation: lines matched by Id, an internal wrapper for deserializing a
 * reply's line list, and an outcome holding geometry JSON, token counts and translated and
 * preserved tallies.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Simple.OCRLlm
{
    public class TranslatedLine
    {
        public int Id { get; set; }
        public string Text { get; set; }
    }

    internal class TranslationResponse
    {
        public IList<TranslatedLine> Lines { get; set; }
    }

    public class TranslationOutcome
    {
        public string GeometryJson { get; set; }
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
        public int Translated { get; set; }
        public int Preserved { get; set; }
        public bool SourceIsRightToLeft { get; set; }
    }
}
