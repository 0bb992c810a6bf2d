using System;
using System.Collections.Generic;
using Simple.OCRLlm;

namespace Simple.Settings;

/// <summary>
/// The cloud OCR features that the setup wizard's cloud models use.
/// </summary>
public enum CloudOcrFeature
{
    Read,
    Layout,
    Forms,
    Tables,
    Queries
}

/// <summary>
/// The lists behind the setup wizard's AI and OCR choices.
/// </summary>
public static class WizardCollections
{
    /// <summary>
    /// Keys are case-insensitive, so "openai" finds OpenAI. The Perplexity entry matches the
    /// default in PerplexityAgentProvider's constructor.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultLlmModels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "Claude", ClaudeModel.ClaudeSonnet5.GetModelName() },
        { "OpenAI", "gpt-5.6-sol" },
        { "Gemini", "gemini-3.7-flash" },
        { "Perplexity", "openai/gpt-5-mini" },
        { "DeepSeek", "deepseek-chat" }
    };

    // Hosts of APIs that take no image input on any model.
    private static readonly HashSet<string> TextOnlyApiHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "api.deepseek.com"
    };

    /// <summary>
    /// These models are text-only whatever host serves them.
    /// </summary>
    private static readonly HashSet<string> TextOnlyModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "deepseek-chat",
        "deepseek-reasoner"
    };

    private static readonly HashSet<string> SkillFileProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Claude", "OpenAI", "Gemini", "Azure", "Custom"
    };

    // Keyed "Provider:Model", the form a cloud text engine is named in.
    private static readonly Dictionary<string, CloudOcrFeature> CloudOcrModels = new Dictionary<string, CloudOcrFeature>(StringComparer.OrdinalIgnoreCase)
    {
        { "AWS:Text", CloudOcrFeature.Read },
        { "AWS:Layout", CloudOcrFeature.Layout },
        { "AWS:Forms", CloudOcrFeature.Forms },
        { "AWS:Tables", CloudOcrFeature.Tables },
        { "AWS:Queries", CloudOcrFeature.Queries },
        { "Azure:Read", CloudOcrFeature.Read },
        { "Azure:Layout", CloudOcrFeature.Layout },
        { "Google:OCR", CloudOcrFeature.Read },
        { "Google:Layout", CloudOcrFeature.Layout },
        { "Google:Form", CloudOcrFeature.Forms }
    };

    /// <summary>The provider's default model; null for Custom and Azure, whose model is the user's own.</summary>
    public static string GetDefaultLlmModel(string provider)
    {
        string model;
        // The null check is needed because Dictionary throws on a null key.
        return provider != null && DefaultLlmModels.TryGetValue(provider, out model) ? model : null;
    }

    public static bool EndpointSupportsVision(string endpoint)
    {
        Uri uri;
        return string.IsNullOrEmpty(endpoint) ||
               !Uri.TryCreate(endpoint, UriKind.Absolute, out uri) ||
               !TextOnlyApiHosts.Contains(uri.Host);
    }

    public static bool SupportsVision(string provider, string model, string endpoint)
    {
        // A null model is assumed to take images.
        return EndpointSupportsVision(endpoint) && (model == null || !TextOnlyModels.Contains(model));
    }

    public static bool ProviderSupportsSkillFile(string provider)
    {
        return provider != null && SkillFileProviders.Contains(provider);
    }

    /// <summary>The feature that a cloud OCR model uses; null for a model the wizard doesn't offer.</summary>
    public static CloudOcrFeature? GetCloudOcrModelFeature(string provider, string model)
    {
        CloudOcrFeature feature;
        // A null provider gives ":Read", which matches no key. "Azure" and "Layout" give
        // "Azure:Layout".
        return CloudOcrModels.TryGetValue(provider + ":" + model, out feature) ? feature : (CloudOcrFeature?)null;
    }
}

/// <summary>
/// The text-engine values that name a cloud OCR service: "AWSText", or "Vendor:Complexity" such as
/// "Azure:Layout". The others are "LLM", "SimpleOCR", "Tesseract" and "FineReader".
/// </summary>
public static class CloudOcrTarget
{
    public static bool IsCloudValue(string textEngine)
    {
        string vendor;
        string complexity;
        // "AWSText" has no colon, so it is matched by name. Any other value with a non-blank
        // vendor and complexity counts, even one that is not in CloudOcrModels.
        return string.Equals(textEngine, "AWSText", StringComparison.OrdinalIgnoreCase) ||
               TryParse(textEngine, out vendor, out complexity);
    }

    public static bool TryParse(string value, out string vendor, out string complexity)
    {
        vendor = null;
        complexity = null;

        var parts = (value ?? string.Empty).Split(':');
        // Exactly one colon is allowed: "a:b:c" fails, and " Azure : Read " gives "Azure" and
        // "Read".
        if (parts.Length != 2 || parts[0].Trim().Length == 0 || parts[1].Trim().Length == 0)
            return false;

        vendor = parts[0].Trim();
        complexity = parts[1].Trim();
        return true;
    }
}
