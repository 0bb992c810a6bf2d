using System.Collections.Generic;

namespace Simple.OCRLlm
{
    /// <summary>
    /// A named field and the value extracted for it.
    /// </summary>
    public class FieldValuePair
    {
        /// <summary>The caption or name of the field.</summary>
        public string FieldName { get; set; }

        /// <summary>The extracted value.</summary>
        public string Value { get; set; }

        /// <summary>The provider's confidence in the extracted value, when reported.</summary>
        public float? Confidence { get; set; }
    }

    /// <summary>
    /// Structured fields and tables returned by an LLM or OCR parser.
    /// </summary>
    public class ExtractionResult
    {
        /// <summary>The fields found in the page data.</summary>
        public IList<FieldValuePair> Fields { get; set; }

        /// <summary>The raw provider response, kept for diagnostics.</summary>
        public string RawResponse { get; set; }

        /// <summary>The tables detected on the page.</summary>
        public IList<TableResult> Tables { get; set; }
    }

    /// <summary>
    /// A table detected on a page, one list of cells per row.
    /// </summary>
    public class TableResult
    {
        /// <summary>Each row, in reading order, as a list of cell text.</summary>
        public IList<IList<string>> Rows { get; set; }
    }

    /// <summary>
    /// Form fields extracted dynamically and keyed by their caption.
    /// </summary>
    public class DynamicExtractionResult
    {
        /// <summary>The caption-to-value pairs extracted from the page.</summary>
        public IDictionary<string, string> Fields { get; set; }
    }
}
