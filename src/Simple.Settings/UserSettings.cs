using System.Collections.Generic;

namespace Simple.Settings;

/// <summary>
/// A job's settings, as the setup wizard saves them.
/// </summary>
public class UserSettings
{
    /// <summary>
    /// With new instances as defaults, a fresh settings object can be read as ConfigFile.Job.Ocr
    /// without null checks.
    /// </summary>
    public ConfigFile ConfigFile { get; set; } = new ConfigFile();
}

public class ConfigFile
{
    public Job Job { get; set; } = new Job();
}

public class Job
{
    public Index Index { get; set; } = new Index();

    public Ocr Ocr { get; set; } = new Ocr();
}

public class Index
{
    /// <summary>
    /// Starts empty rather than null, so a job with no index fields can be enumerated directly.
    /// </summary>
    public List<IndexField> FieldList { get; set; } = new List<IndexField>();
}

public class IndexField
{
    public string Name { get; set; }

    public string Template { get; set; }

    /// <summary>"OCR", "Table" or "OMR".</summary>
    public string Type { get; set; }
}

public class Ocr
{
    /// <summary>The LLM provider: Claude, OpenAI, Gemini, Perplexity, Custom, Azure or DeepSeek.</summary>
    public string ApiClient { get; set; }

    /// <summary>
    /// Used together with ApiClient, ApiSecret and LlmModel unless LlmUseGlobal selects
    /// LlmDefaults.
    /// </summary>
    public string ApiEndpoint { get; set; }

    public string ApiSecret { get; set; }

    public string LlmModel { get; set; }

    /// <summary>Use this computer's default AI account (<see cref="LlmDefaults"/>) instead of the job's own.</summary>
    public bool LlmUseGlobal { get; set; }

    /// <summary>"LLM", "SimpleOCR", "Tesseract", "FineReader", "AWSText" or a cloud "Vendor:Complexity".</summary>
    public string LlmTextEngine { get; set; }

    /// <summary>"OcrOnly", "VisionOnly" or "Hybrid".</summary>
    public string LlmAnalysisMode { get; set; }

    public bool LlmRawOutput { get; set; }

    public string LlmPrompt { get; set; }

    public string LlmSkillFilePath { get; set; }

    public string LlmTranslateTo { get; set; }

    /// <summary>Take an existing sidecar text file as the page text.</summary>
    public bool UseText { get; set; }

    /// <summary>The sidecar text file's extension.</summary>
    public string TextFileType { get; set; }
}
