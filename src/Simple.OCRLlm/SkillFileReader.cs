/*
 * Turns a skill file into one string. A .md or .txt path is read whole; any other path is opened
 * as a zip archive, and its entries with text extensions are concatenated, each under a header
 * line with its full path and followed by a blank line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Simple.OCRLlm
{
    public static class SkillFileReader
    {
        private static readonly HashSet<string> TextEntryExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".md", ".txt", ".json", ".csv", ".yaml", ".yml"
        };

        public static string ReadSkillContent(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".md", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                return File.ReadAllText(path);
            }

            var sb = new StringBuilder();
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    // Matching uses the entry's name, case-insensitively. Directory entries have
                    // an empty name and so are skipped.
                    if (TextEntryExtensions.Contains(Path.GetExtension(entry.Name)))
                    {
                        using (var reader = new StreamReader(entry.Open()))
                        {
                            sb.AppendLine($"=== {entry.FullName} ===");
                            sb.AppendLine(reader.ReadToEnd());
                            sb.AppendLine();
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }
}
