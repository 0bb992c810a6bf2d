/*
 * Translates line-geometry JSON into a target language while keeping each line's position. The
 * input must start with '{' and deserialize into blocks. Each block's text is cut into segments
 * that fit a token estimate, and the segments are grouped into batches by count and estimate. Each
 * batch goes to the provider as an id/text JSON payload, with the matching page images when any
 * exist. Answers are keyed by segment index and joined back per line. A segment with no answer or
 * with changed digit runs falls back to its source. The result is serialized with the original
 * geometry, alongside token counts and line tallies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Simple.FileFunctions;
using Simple.ImageEdit;

namespace Simple.OCRLlm
{
    /// <summary>
    /// Translates a geometry extraction into the reader's language while keeping the lines exactly
    /// where they were: translation is a model call, geometry is the text engine's.
    /// </summary>
    public static class LlmTranslator
    {
        /// <summary>
        /// Case-insensitive, so the lowercase lines, id and text keys of the model's answer bind to
        /// Lines, Id and Text; the geometry input is read with the same options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// In .NET, \d matches any Unicode decimal digit, so Arabic-Indic digits also form runs,
        /// but a run in one digit set never equals the same number written in another.
        /// </summary>
        private static readonly Regex DigitRun = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>
        /// Upper bound on segments per request, applied alongside the token budget in Batch.
        /// </summary>
        private const int MaxLinesPerRequest = 120;

        // The estimated source tokens sent in one request.
        private const int MaxSourceTokensPerRequest = 3000;

        /// <summary>
        /// One unit of translation: a whole line, or a piece of a line too long for one request.
        /// LineIndex ties it back into the geometry.
        /// </summary>
        private sealed class Segment
        {
            /// <summary>
            /// Index into document.Blocks; several segments share it when a long line is split.
            /// </summary>
            public int LineIndex;
            /// <summary>
            /// Copied from the block so that PagesFor can attach only the page images a batch
            /// needs.
            /// </summary>
            public int Page;
            public string Text;
        }

        /// <summary>
        /// Returns null when the input is not line geometry or has no blocks; otherwise every
        /// source line appears in the result, either translated or kept. Segment indexes double as
        /// the ids sent to the model, so they are unique across all batches. Batches run one after
        /// another, and a failed batch just leaves its segments untranslated.
        /// </summary>
        public static async Task<TranslationOutcome> TranslateAsync(ILlmProvider provider, string geometryJson, string targetLanguage, IList<PageImage> pages, Action<string> log)
        {
            log = log ?? (_ => { });
            // Only the first non-whitespace character is checked, and it must be '{'.
            if (!LooksLikeGeometry(geometryJson)) { log("Translation skipped: the text engine produced plain text, not line geometry. Translation needs a text engine that reports line positions."); return null; }
            var document = TryReadGeometry(geometryJson);
            if (document == null || document.Blocks == null || document.Blocks.Count == 0) { log("Translation skipped: the extraction text carries no line blocks."); return null; }

            var sources = document.Blocks;

            var segments = BuildSegments(sources);

            var translations = new Dictionary<int, string>();
            int promptTokens = 0, completionTokens = 0;
            if (segments.Count > sources.Count) log("Translation: " + sources.Count + " lines split into " + segments.Count + " segments to fit the request budget.");

            foreach (var batch in Batch(segments))
            {
                var result = await TranslateBatchAsync(provider, batch, segments, targetLanguage, pages, log);
                promptTokens += result.Prompt;
                completionTokens += result.Completion;
                // Each segment lands in exactly one batch, so keys never collide across batches.
                foreach (var pair in result.Translations) translations[pair.Key] = pair.Value;
            }

            var outcome = new TranslationOutcome
            {
                PromptTokens = promptTokens,
                CompletionTokens = completionTokens,
                // Decided on the source text.
                SourceIsRightToLeft = IsRightToLeft(sources)
            };

            // One translated "line" per visual line, with that line's segments joined back in
            // order. A line no model answered for is carried straight through - nothing is ever
            // dropped or emptied.
            var rebuilt = new PdfGeometryDocument();
            // Maps each line to its segment indexes in ascending order, since BuildSegments emits
            // them line by line.
            var lineOf = new Dictionary<int, List<int>>();
            for (int i = 0; i < segments.Count; i++)
            {
                if (!lineOf.TryGetValue(segments[i].LineIndex, out var list)) lineOf[segments[i].LineIndex] = list = new List<int>();
                list.Add(i);
            }

            int restored = 0;
            for (int line = 0; line < sources.Count; line++)
            {
                string source = sources[line].Text ?? string.Empty;
                // lineOf always has an entry here, because SplitToBudget yields at least one piece
                // for every line, even an empty one.
                string joined = Reassemble(lineOf[line], segments, translations, log, out int lineRestored);
                restored += lineRestored;
                if (joined == null) { joined = source; outcome.Preserved++; }
                else outcome.Translated++;

                // Only Text changes; block type, page and geometry are copied so that the
                // translated line sits where the source line did.
                rebuilt.Blocks.Add(new PdfLineBlock
                {
                    BlockType = sources[line].BlockType,
                    Text = joined,
                    Page = sources[line].Page,
                    Geometry = sources[line].Geometry
                });
            }

            outcome.GeometryJson = JsonSerializer.Serialize(rebuilt);
            Diag.Info("LLM translation to " + targetLanguage + ": " + outcome.Translated + " lines translated, " + outcome.Preserved + " kept as written" + (restored > 0 ? ", " + restored + " segments restored over changed numbers" : "") + ".");
            return outcome;
        }

        private static bool LooksLikeGeometry(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c)) continue;
                return c == '{';
            }
            return false;
        }

        /// <summary>True when the source holds more right-to-left characters than other letters.</summary>
        private static bool IsRightToLeft(IList<PdfLineBlock> blocks)
        {
            int rightToLeftChars = 0, otherLetters = 0;
            foreach (var block in blocks)
            {
                string text = block.Text ?? string.Empty;
                foreach (char c in text)
                {
                    // Counts characters in the Hebrew-through-Thaana blocks and the Hebrew and
                    // Arabic presentation forms whether or not they are letters; any other
                    // character counts only when char.IsLetter is true.
                    if ((c >= '\u0590' && c <= '\u07BF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF')) rightToLeftChars++;
                    else if (char.IsLetter(c)) otherLetters++;
                }
            }
            // Ties go left-to-right. For example, Total ١٠٠ has 5 other letters against 3
            // right-to-left characters, so it returns false.
            return rightToLeftChars > otherLetters;
        }

        private static PdfGeometryDocument TryReadGeometry(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Only JsonException is caught; a malformed document yields null, and the caller then
            // logs the skip.
            try { return JsonSerializer.Deserialize<PdfGeometryDocument>(JsonCleaner.Clean(json), JsonOptions); }
            catch (JsonException) { return null; }
        }

        private static List<Segment> BuildSegments(IList<PdfLineBlock> blocks)
        {
            var segments = new List<Segment>();
            for (int line = 0; line < blocks.Count; line++)
            {
                // Each line owns one or more consecutive segments, in order.
                foreach (string piece in SplitToBudget(blocks[line].Text ?? string.Empty))
                    segments.Add(new Segment { LineIndex = line, Page = blocks[line].Page, Text = piece });
            }
            return segments;
        }

        /// <summary>
        /// Sends one batch of segments and keeps the translations returned for the ids that were asked for.
        /// </summary>
        private static async Task<(Dictionary<int, string> Translations, int Prompt, int Completion)> TranslateBatchAsync(ILlmProvider provider, List<int> batch, IList<Segment> segments, string targetLanguage, IList<PageImage> pages, Action<string> log)
        {
            var lines = new Dictionary<int, string>();
            var payload = new TranslationResponse { Lines = batch.Select(i => new TranslatedLine { Id = i, Text = segments[i].Text ?? string.Empty }).ToList() };
            // This is null when no page image matches the batch, which switches the request to
            // OcrOnly; otherwise the mode is VisionOnly with that subset of pages.
            var batchPages = PagesFor(batch, segments, pages);
            var request = new LlmRequest
            {
                Prompt = BuildPrompt(targetLanguage),
                ExtractedText = JsonSerializer.Serialize(payload),
                Images = batchPages,
                Mode = batchPages == null ? DocumentAnalysisMode.OcrOnly : DocumentAnalysisMode.VisionOnly,
                RequireJson = true
            };

            LlmResponse response;
            // With CancellationToken.None, this call cannot be cancelled. A failed call logs the
            // 1-based first and last segment numbers and returns an empty result with zero tokens.
            try { response = await provider.AnalyzeAsync(request, CancellationToken.None); }
            catch (Exception ex) { log("Translation request failed for lines " + (batch[0] + 1) + "-" + (batch[batch.Count - 1] + 1) + ": " + Strings.ExMessage(ex, " - ")); return (lines, 0, 0); }

            var ids = new HashSet<int>(batch);
            try
            {
                var parsed = JsonSerializer.Deserialize<TranslationResponse>(JsonCleaner.Clean(response.JsonContent), JsonOptions);
                if (parsed?.Lines != null)
                {
                    foreach (var line in parsed.Lines)
                    {
                        // Ids that were not asked for are dropped, and for a repeated id the first
                        // answer wins.
                        if (!ids.Contains(line.Id) || lines.ContainsKey(line.Id)) continue;
                        lines[line.Id] = line.Text;
                    }
                }
            }
            catch (JsonException ex)
            {
                log("Translation response was not valid JSON for lines " + (batch[0] + 1) + "-" + (batch[batch.Count - 1] + 1) + ": " + ex.Message);
            }

            // Token counts are reported even when the answer did not parse.
            return (lines, response.PromptTokens, response.CompletionTokens);
        }

        /// <summary>A line's length in tokens, counting non-ASCII characters as several tokens each.</summary>
        private static int EstimateTokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int asciiChars = 0, otherChars = 0;
            foreach (char c in text) { if (c < 128) asciiChars++; else otherChars++; }
            // For example, Hello gives (int)(5 * 0.30) + 1 = 2, while 100 non-ASCII characters
            // give 401. Characters are UTF-16 units, so a surrogate pair counts as two.
            return (int)(asciiChars * 0.30 + otherChars * 4.0) + 1;
        }

        /// <summary>
        /// Splits a line's text into the largest pieces that fit a request's source budget,
        /// preferring to break on a sentence-ending punctuation mark or a space rather than inside
        /// a word. Each piece is then translated independently and stitched back together.
        /// </summary>
        private static IEnumerable<string> SplitToBudget(string text)
        {
            // Text within the budget, or empty text, is returned whole as a single piece.
            if (EstimateTokens(text) <= MaxSourceTokensPerRequest || text.Length == 0) { yield return text; yield break; }

            // Scales the length by budget over estimate, with a floor of 200 characters. For
            // example, 20,000 ASCII characters estimate 6001 tokens, which gives windows of 9998
            // characters.
            int budgetChars = Math.Max(200, (int)(text.Length * (MaxSourceTokensPerRequest / (double)EstimateTokens(text))));
            int start = 0;
            while (start < text.Length)
            {
                int length = Math.Min(budgetChars, text.Length - start);
                if (start + length < text.Length)
                {
                    int breakAt = BreakPoint(text, start, length);
                    // A zero break point keeps the full window, cutting mid-word when no break was
                    // found.
                    if (breakAt > 0) length = breakAt;
                }
                // Pieces are trimmed but start advances by the untrimmed length, so only the
                // whitespace at a cut is lost; Reassemble later rejoins pieces with one space.
                yield return text.Substring(start, length).Trim();
                start += length;
            }
        }

        private static int BreakPoint(string text, int start, int length)
        {
            // Looks back only through the last third of the window for . ? ! ; or the ideographic
            // full stop followed by whitespace, and returns the offset just after the mark. For
            // example, a window of 9000 checks offsets 8999 down to 6001.
            for (int i = length - 1; i > length * 2 / 3; i--)
            {
                char c = text[start + i];
                if (c == '.' || c == '?' || c == '!' || c == ';' || c == '\u3002') { if (start + i + 1 < text.Length && char.IsWhiteSpace(text[start + i + 1])) return i + 1; }
            }
            // Falls back to the last space in the window; a space at the window's very start would
            // give an empty piece, so 0 is returned instead.
            int space = text.LastIndexOf(' ', start + length - 1, length);
            return space > start ? space - start : 0;
        }

        private static IEnumerable<List<int>> Batch(IList<Segment> segments)
        {
            var batch = new List<int>();
            int tokens = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                int cost = EstimateTokens(segments[i].Text);
                // A batch closes at 120 segments or when the next segment would push it over the
                // token budget; the Count > 0 test lets an oversized segment still go out, alone
                // in its batch.
                if (batch.Count > 0 && (batch.Count >= MaxLinesPerRequest || tokens + cost > MaxSourceTokensPerRequest)) { yield return batch; batch = new List<int>(); tokens = 0; }
                batch.Add(i);
                tokens += cost;
            }
            if (batch.Count > 0) yield return batch;
        }

        /// <summary>
        /// Joins a visual line's segments back into one line. Returns null when no segment was
        /// translated at all, so the caller can carry the source through unchanged.
        /// </summary>
        private static string Reassemble(List<int> segmentIndexes, IList<Segment> segments, Dictionary<int, string> translations, Action<string> log, out int restored)
        {
            bool any = false;
            restored = 0;
            var builder = new StringBuilder();
            foreach (int i in segmentIndexes)
            {
                string source = segments[i].Text ?? string.Empty;
                string text;
                // Missing or blank translations fall back to the source; a translation whose
                // numbers differ is also replaced by the source and counted as restored.
                if (!translations.TryGetValue(i, out text) || string.IsNullOrWhiteSpace(text)) text = source;
                else if (!NumbersAgree(source, text)) { log("Translation restored to source (numbers changed: " + string.Join(",", DigitSequence(source)) + " became " + string.Join(",", DigitSequence(text)) + "): " + Excerpt(source)); text = source; restored++; }
                else any = true;

                if (builder.Length > 0) builder.Append(' ');
                builder.Append(text);
            }
            // Returns null only when no segment was accepted; a line mixing translated and source
            // pieces still counts as translated.
            return any ? builder.ToString() : null;
        }

        private static string Excerpt(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Caps log excerpts at 160 characters plus an ellipsis.
            return text.Length > 160 ? text.Substring(0, 160) + "..." : text;
        }

        private static IList<PageImage> PagesFor(List<int> batch, IList<Segment> segments, IList<PageImage> pages)
        {
            if (pages == null || pages.Count == 0) return null;
            // Matches each segment's Page against PageImage.PageNumber, so both must use the same
            // numbering.
            var wanted = new HashSet<int>(batch.Select(i => segments[i].Page));
            var subset = pages.Where(p => wanted.Contains(p.PageNumber)).ToList();
            return subset.Count > 0 ? subset : null;
        }

        private static string BuildPrompt(string targetLanguage)
        {
            // The JSON shape described here is the one TranslateBatchAsync sends and parses; the
            // rule to copy digits is checked afterwards by NumbersAgree.
            return "Translate the text of a scanned document into " + targetLanguage + "." + Environment.NewLine + Environment.NewLine
                + "You are given a JSON object of the form {\"lines\": [{\"id\": <number>, \"text\": \"<source text>\"}]}. Each entry is one line of the document, in reading order." + Environment.NewLine + Environment.NewLine
                + "Return ONLY valid JSON in this exact shape, with no markdown or code fences: {\"lines\": [{\"id\": <number>, \"text\": \"<translated text>\"}]}" + Environment.NewLine + Environment.NewLine
                + "Rules:" + Environment.NewLine
                + "- Return exactly one entry for every id you were given, keeping that id. Never merge, split, reorder or omit lines." + Environment.NewLine
                + "- Translate labels, headings, field captions, descriptions, instructions and prose." + Environment.NewLine
                + "- Copy across character for character anything written in digits or as a code: amounts, percentages, dates and times written with digits, reference numbers, invoice and account numbers, part and serial numbers, postal codes, telephone numbers, email addresses, web addresses and file names. Keep the same digits in the same order, with the same grouping separators, decimal marks and date order as the source." + Environment.NewLine
                + "- A date, quantity or amount written out in words is ordinary prose, not a data value: translate it like any other text, month names included. Keep it written out in words - never convert it to digits." + Environment.NewLine
                + "- Translate meaning, never spelling. A word in another script becomes its " + targetLanguage + " equivalent, not its letters respelled." + Environment.NewLine
                + "- Keep the names of people, companies and products as written, including a legal form such as S.L. or GmbH - but where the source uses a different script, write the name in the script of " + targetLanguage + " without translating what it means." + Environment.NewLine
                + "- Translate a place or country name when " + targetLanguage + " has a well-established name for it, and keep it as written otherwise. A street name stays as written, while a house or building number spelled out in words is translated like any other written-out number." + Environment.NewLine
                + "- Return a line that contains nothing translatable exactly as it was given." + Environment.NewLine
                + "- Add nothing that is not in the source line: no explanations, no units, no currency symbols, no notes.";
        }

        /// <summary>
        /// True when the translation keeps the source's numbers, compared either without single
        /// digits glued to letters or with every digit run.
        /// </summary>
        private static bool NumbersAgree(string source, string translated)
        {
            // Passing either comparison is enough. For example, 3B costs 120 against B cuesta 120
            // fails on the full runs ([3,120] vs [120]), but DigitSequence drops the lone 3 beside
            // a letter, leaving [120] on both sides.
            return SameRuns(DigitSequence(source), DigitSequence(translated)) || SameRuns(AllDigitRuns(source), AllDigitRuns(translated));
        }

        private static bool SameRuns(List<string> first, List<string> second)
        {
            // Order matters and the comparison is ordinal, so 10 20 against 20 10 fails.
            if (first.Count != second.Count) return false;
            for (int i = 0; i < first.Count; i++)
            {
                if (first[i] != second[i]) return false;
            }
            return true;
        }

        private static List<string> AllDigitRuns(string text)
        {
            var runs = new List<string>();
            if (string.IsNullOrEmpty(text)) return runs;
            foreach (Match match in DigitRun.Matches(text)) runs.Add(match.Value);
            return runs;
        }

        private static List<string> DigitSequence(string text)
        {
            var runs = new List<string>();
            if (string.IsNullOrEmpty(text)) return runs;
            foreach (Match match in DigitRun.Matches(text))
            {
                // Keeps every multi-digit run and any single digit that is not directly beside a
                // letter.
                if (match.Length != 1 || !TouchesLetter(text, match.Index)) runs.Add(match.Value);
            }
            return runs;
        }

        private static bool TouchesLetter(string text, int index)
        {
            // Only the immediate neighbours of the one-character match are checked.
            if (index > 0 && char.IsLetter(text[index - 1])) return true;
            return index + 1 < text.Length && char.IsLetter(text[index + 1]);
        }
    }
}
