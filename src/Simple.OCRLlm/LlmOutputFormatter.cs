/*
 * Writes an extraction result to a text file as labelled sections in a fixed order: key-value
 * pairs, an optional table, page text, optional translated text, raw JSON, then optional token
 * usage.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Simple.OCRLlm
{
    public static class LlmOutputFormatter
    {
        public static void WriteValues(string dest, IDictionary<string, string> values, string pageText, string rawJson, string tableCsv = null, int? promptTokens = null, int? completionTokens = null, string translatedGeometryJson = null)
        {
            // A StreamWriter opened on a path overwrites any existing file, and disposing it
            // flushes the content.
            using (TextWriter writer = new StreamWriter(dest))
            {
                writer.WriteLine("KEY-VALUE PAIRS");
                writer.WriteLine("");
                foreach (var kvp in values)
                {
                    var key = kvp.Key ?? "";
                    var value = kvp.Value ?? "";

                    // Each pair becomes one key~value line with both sides trimmed and nulls
                    // written as empty, so " Total " paired with null gives "Total~".
                    writer.WriteLine($"{key.Trim()}~{value.Trim()}");
                }
                writer.WriteLine("");

                if (tableCsv != null)
                {
                    writer.WriteLine(tableCsv);
                    writer.WriteLine("");
                }

                writer.WriteLine("PAGE TEXT");
                writer.WriteLine("");
                writer.WriteLine(pageText ?? "");
                writer.WriteLine("");

                if (translatedGeometryJson != null)
                {
                    writer.WriteLine("TRANSLATED TEXT");
                    writer.WriteLine("");
                    writer.WriteLine(translatedGeometryJson);
                    writer.WriteLine("");
                }

                writer.WriteLine("JSON DATA");
                writer.WriteLine("");
                writer.WriteLine(rawJson ?? "");

                // The block appears when either count is present, and a missing count prints as 0;
                // for example, 120 and null print as 120 and 0.
                if (promptTokens.HasValue || completionTokens.HasValue)
                {
                    writer.WriteLine("");
                    writer.WriteLine("TOKEN USAGE");
                    writer.WriteLine("");
                    writer.WriteLine("Prompt Tokens: " + (promptTokens ?? 0));
                    writer.WriteLine("Completion Tokens: " + (completionTokens ?? 0));
                }
            }
        }
    }
}
