using System.Collections.Generic;

namespace Simple.OCRLlm
{
    /// <summary>
    /// The provider-independent result of classical OCR.
    /// </summary>
    public class OcrDocument
    {
        /// <summary>One entry per scanned page with that page's text and lines.</summary>
        public IList<OcrPage> Pages { get; set; } = new List<OcrPage>();

        /// <summary>Key/value pairs detected with spatial OCR.</summary>
        public IList<OcrKeyValuePair> KeyValuePairs { get; set; } = new List<OcrKeyValuePair>();
    }

    /// <summary>
    /// The text of one scanned page and the lines detected in it.
    /// </summary>
    public class OcrPage
    {
        /// <summary>The page number.</summary>
        public int PageNumber { get; set; }

        /// <summary>The recognized text of the page.</summary>
        public string Text { get; set; }

        /// <summary>The individual words detected on the page.</summary>
        public IList<OcrWord> Words { get; set; } = new List<OcrWord>();

        /// <summary>The lines detected on the page.</summary>
        public IList<OcrLine> Lines { get; set; } = new List<OcrLine>();
    }

    /// <summary>
    /// A single recognized word and its position on the page.
    /// </summary>
    public class OcrWord
    {
        /// <summary>The recognized word.</summary>
        public string Text { get; set; }

        /// <summary>Left edge of the word, in page pixels.</summary>
        public float Left { get; set; }

        /// <summary>Top edge of the word, in page pixels.</summary>
        public float Top { get; set; }

        /// <summary>Width of the word, in pixels.</summary>
        public float Width { get; set; }

        /// <summary>Height of the word, in pixels.</summary>
        public float Height { get; set; }

        /// <summary>The OCR engine's confidence in this word.</summary>
        public float Confidence { get; set; }
    }

    /// <summary>
    /// A detected line of text and its position on the page.
    /// </summary>
    public class OcrLine
    {
        /// <summary>The recognized text of the line.</summary>
        public string Text { get; set; }

        /// <summary>Left edge of the line, in page pixels.</summary>
        public float Left { get; set; }

        /// <summary>Top edge of the line, in page pixels.</summary>
        public float Top { get; set; }

        /// <summary>Width of the line, in pixels.</summary>
        public float Width { get; set; }

        /// <summary>Height of the line, in pixels.</summary>
        public float Height { get; set; }
    }

    /// <summary>
    /// A field captured from a form or table by OCR key/value detection.
    /// </summary>
    public class OcrKeyValuePair
    {
        /// <summary>The field caption.</summary>
        public string Key { get; set; }

        /// <summary>The value found for the field.</summary>
        public string Value { get; set; }

        /// <summary>OCR confidence in the detected pair.</summary>
        public float Confidence { get; set; }
    }
}
