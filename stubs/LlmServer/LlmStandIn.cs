// A plain stand-in for an LLM service: a model can't be had or rebuilt here. It answers POST
// .../chat/completions in the OpenAI format, working each answer out of the request: it reads the
// prompt context that Simple.OCRLlm's ClaudePromptBuilder writes (Prompt, ExtractedText, Mode) and
// the image parts. Usage is counted from the request and the answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LlmServer;

public sealed class LlmStandIn : IDisposable
{
    private const string FieldNamesHint = "Extract exactly these fields, using these exact field names: ";
    private const string TranslatePrompt = "Translate the text of a scanned document into ";
    private static readonly Regex Caption = new Regex(@"^\s*([^:]{1,40}?)\s*:\s*(.*)$");

    private readonly HttpListener _listener = new HttpListener();

    public LlmStandIn(int port)
    {
        _listener.Prefixes.Add("http://localhost:" + port + "/");
        Endpoint = "http://localhost:" + port + "/v1/chat/completions";
    }

    public string Endpoint { get; }

    public void Start()
    {
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        int status = 200;
        string body;

        try
        {
            // Only chat completions are served. Any other path gets 404, whereas an OpenAI-style
            // service also serves routes such as its model list.
            if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/chat/completions"))
            {
                status = 404;
                body = Error("Only POST .../chat/completions is served here.", "not_found");
            }
            else
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = Complete(reader.ReadToEnd());
            }
        }
        catch (Exception ex)
        {
            status = 400;
            body = Error("The request could not be answered: " + ex.Message, "invalid_request_error");
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private static string Error(string message, string type)
    {
        return JsonSerializer.Serialize(new { error = new { message, type } });
    }

    private static string Complete(string requestJson)
    {
        using var request = JsonDocument.Parse(requestJson);
        var texts = new List<string>();
        var images = new List<string>();

        foreach (var message in request.RootElement.GetProperty("messages").EnumerateArray())
        {
            var content = message.GetProperty("content");
            if (content.ValueKind == JsonValueKind.String)
            {
                texts.Add(content.GetString());
                continue;
            }

            foreach (var part in content.EnumerateArray())
            {
                if (part.GetProperty("type").GetString() == "image_url")
                    images.Add(part.GetProperty("image_url").GetProperty("url").GetString());
                else if (part.TryGetProperty("text", out var text))
                    texts.Add(text.GetString());
            }
        }

        var prompt = string.Join("\n", texts);
        var answer = Answer(prompt, images);
        // Tokens are estimated at four characters each, rounded up, plus a flat 85 per image of
        // any size. A real service counts with its tokenizer, so 10 characters giving 3 here need
        // not match it.
        int promptTokens = Tokens(prompt) + 85 * images.Count, completionTokens = Tokens(answer);

        return JsonSerializer.Serialize(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            model = request.RootElement.TryGetProperty("model", out var model) ? model.ToString() : "",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens }
        });
    }

    private static int Tokens(string text)
    {
        return (text.Length + 3) / 4;
    }

    /// <summary>
    /// The answer is picked by matching fixed prompt phrases against the page text. The images are
    /// only counted and measured, never read as a model would read them.
    /// </summary>
    private static string Answer(string prompt, List<string> images)
    {
        // ClaudePromptBuilder writes {Prompt, ExtractedText, Mode} followed by a line of instruction.
        var instruction = prompt;
        string pageText = null;
        var end = prompt.LastIndexOf('}');
        if (prompt.TrimStart().StartsWith("{") && end > 0)
        {
            try
            {
                using var context = JsonDocument.Parse(prompt.Substring(0, end + 1));
                instruction = context.RootElement.GetProperty("Prompt").GetString() ?? string.Empty;
                pageText = context.RootElement.GetProperty("ExtractedText").GetString();
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException)
            {
            }
        }

        if (instruction.StartsWith(TranslatePrompt))
            return Translate(instruction.Substring(TranslatePrompt.Length).Split('\n')[0].TrimEnd('.', '\r'), pageText);

        if (instruction.StartsWith("Transcribe the full text"))
            return JsonSerializer.Serialize(new { text = DescribeImages(images) });

        var lines = PageLines(pageText);

        if (instruction.Contains("{\"fields\":"))
            return Fields(instruction, lines);

        if (instruction.Contains("Return ONLY a JSON object where the property name is the field name"))
            return JsonSerializer.Serialize(Captions(lines).GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.First().Value));

        return "Received a prompt of " + instruction.Length + " characters beginning \"" + instruction.Split('\n')[0].Trim() +
               "\", " + lines.Count + " lines of page text and " + images.Count + " page images.";
    }

    /// <summary>Every line back under its id, marked with the target language; digits untouched.</summary>
    private static string Translate(string language, string payload)
    {
        var source = JsonSerializer.Deserialize<LinesPayload>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var lines = source.Lines.Select(l => new { id = l.Id, text = "[" + language + "] " + l.Text }).ToList();

        return JsonSerializer.Serialize(new { lines });
    }

    private static string DescribeImages(List<string> images)
    {
        // Each image part is a data URL: data:<type>;base64,<bytes>
        var described = images.Select(url => url.Substring(5, url.IndexOf(';') - 5) + ", " +
                                             Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1)).Length + " bytes");

        return images.Count + " page images received: " + string.Join("; ", described);
    }

    /// <summary>The page text's lines: a geometry document's LINE blocks, or plain text's lines.</summary>
    private static List<string> PageLines(string pageText)
    {
        if (string.IsNullOrWhiteSpace(pageText))
            return new List<string>();

        if (pageText.TrimStart().StartsWith("{"))
        {
            using var geometry = JsonDocument.Parse(pageText);
            return geometry.RootElement.GetProperty("Blocks").EnumerateArray()
                .Select(b => b.GetProperty("Text").GetString() ?? string.Empty)
                .ToList();
        }

        return pageText.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
    }

    private static List<KeyValuePair<string, string>> Captions(List<string> lines)
    {
        return lines.Select(l => Caption.Match(l))
            .Where(m => m.Success)
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value.Trim()))
            .ToList();
    }

    /// <summary>
    /// Each requested field (or, with none named, each caption in the page text) with the value that
    /// follows "Name:" in the page text; with tables asked for, the lines whose cells are split by "|".
    /// </summary>
    private static string Fields(string instruction, List<string> lines)
    {
        var hint = instruction.IndexOf(FieldNamesHint, StringComparison.Ordinal);
        var names = hint < 0
            ? Captions(lines).Select(c => c.Key).Distinct().ToList()
            : instruction.Substring(hint + FieldNamesHint.Length).Split('\n')[0].TrimEnd('\r', '.').Split(", ").ToList();

        var fields = names.Select(name => new
        {
            fieldName = name,
            value = lines.Select(l => new { Line = l, At = l.IndexOf(name + ":", StringComparison.OrdinalIgnoreCase) })
                .Where(x => x.At >= 0)
                .Select(x => x.Line.Substring(x.At + name.Length + 1).Trim())
                .FirstOrDefault() ?? ""
        }).ToList();

        if (!instruction.Contains("\"tables\""))
            return JsonSerializer.Serialize(new { fields });

        var rows = lines.Where(l => l.Contains('|')).Select(l => l.Split('|').Select(c => c.Trim()).ToList()).ToList();
        var tables = rows.Count == 0 ? new object[0] : new object[] { new { rows } };
        return JsonSerializer.Serialize(new { fields, tables });
    }

    private sealed class LinesPayload
    {
        public List<SourceLine> Lines { get; set; }
    }

    private sealed class SourceLine
    {
        public int Id { get; set; }

        public string Text { get; set; }
    }
}
