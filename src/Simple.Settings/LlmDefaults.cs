using System;
using System.IO;
using System.Text.Json;

namespace Simple.Settings;

/// <summary>
/// This computer's default AI account, which a job set to use the global AI settings takes.
/// </summary>
public class LlmDefaults
{
    /// <summary>
    /// CommonApplicationData is shared by every user of the computer.
    /// </summary>
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SimpleOCR", "LlmDefaults.json");

    public string Provider { get; set; }

    public string Endpoint { get; set; }

    public string Model { get; set; }

    public string Key { get; set; }

    /// <summary>
    /// Only Provider counts, so defaults with an empty key or endpoint still report as configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(Provider);

    /// <summary>Reads the defaults; not configured when there is no file.</summary>
    public static LlmDefaults Read()
    {
        if (!File.Exists(FilePath))
            return new LlmDefaults();

        // A file holding JSON null gives unconfigured defaults. Malformed JSON throws.
        return JsonSerializer.Deserialize<LlmDefaults>(File.ReadAllText(FilePath)) ?? new LlmDefaults();
    }
}
