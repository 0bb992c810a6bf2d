// The caller's part in one short program: read a job from a JSON file, extract its fields from a
// document, translate the document's text, and write both to an output file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Simple.FileFunctions;
using Simple.OCRLlm;
using Simple.Settings;

namespace ExtractFields;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: ExtractFields <job.json> <document> <output.txt> [tesseract language, default eng]");
            return 2;
        }

        var job = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(args[0]));
        var language = args.Length > 3 ? args[3] : "eng";
        var fileClient = new FileClient();
        Action<string> log = Console.WriteLine;

        var outcome = await LlmFieldExtractor.ExtractAsync(args[1], language, job, fileClient, log);
        var translation = await LlmFieldExtractor.TranslateDocumentAsync(args[1], language, job, fileClient, log);

        LlmOutputFormatter.WriteValues(
            args[2],
            outcome.Fields ?? new Dictionary<string, string>(),
            outcome.PageText,
            outcome.RawJson,
            outcome.TableCsv,
            outcome.PromptTokens + (translation?.PromptTokens ?? 0),
            outcome.CompletionTokens + (translation?.CompletionTokens ?? 0),
            translation?.GeometryJson);

        Console.WriteLine("Wrote " + args[2]);
        return 0;
    }
}
