/*
 * Reports whether text parses as JSON after fence stripping. Any exception, including one raised
 * for null input, yields false.
 */
using System.Text.Json;

namespace Simple.OCRLlm;

public static class JsonResponseValidator
{
    public static bool IsValidJson(string json)
    {
        try
        {
            JsonDocument.Parse(JsonCleaner.Clean(json));

            return true;
        }
        catch
        {
            return false;
        }
    }
}
