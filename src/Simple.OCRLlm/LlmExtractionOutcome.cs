using System.Collections.Generic;

namespace Simple.OCRLlm
{
    /// <summary>
    /// What one field extraction returns.
    /// </summary>
    public class LlmExtractionOutcome
    {
        /// <summary>The model's answer as it came back.</summary>
        public string RawJson { get; set; }

        /// <summary>The page text: the text engine's, the vision transcription, or the raw answer.</summary>
        public string PageText { get; set; }

        /// <summary>Each field's value by name; null for raw output.</summary>
        public Dictionary<string, string> Fields { get; set; }

        /// <summary>The tables, when the job has a Table field.</summary>
        public string TableCsv { get; set; }

        public int PromptTokens { get; set; }

        public int CompletionTokens { get; set; }
    }
}
