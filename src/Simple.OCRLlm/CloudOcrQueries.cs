using System;
using System.Collections.Generic;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.PdfDoc;
using Simple.Settings;

namespace Simple.OCRLlm;

/// <summary>
/// Explains the wizard's output-feature field: which cloud OCR feature a
/// model uses, and whether that feature yields page text.
/// </summary>
public static class CloudOcrFeatures
{
    public static CloudOcrFeature? FromModelName(string provider, string model)
    {
        return WizardCollections.GetCloudOcrModelFeature(provider, model);
    }

    public static bool ProducesPageText(CloudOcrFeature feature)
    {
        return feature == CloudOcrFeature.Read ||
               feature == CloudOcrFeature.Layout;
    }
}

public class CloudOcrQuery
{
    public string Alias;

    public string Question;
}

/// <summary>
/// The questions a job defines as template queries.
///
/// A template starting with %QUERY% asks a question of the document instead of
/// naming a layout region to read. The questions follow the marker, separated
/// by '|'.
///
/// Several fields may carry queries at once. They are batched so no request
/// exceeds the service's limit, and each question keeps the alias it was asked
/// under.
/// </summary>
public static class CloudOcrQueries
{
    public const string Marker = "%QUERY%";

    public const int MaxQueriesPerRequest = 15;

    public const int MaxQueriesPerAsyncRequest = 30;

    public const int MaxQuestionLength = 200;

    public static bool IsQueryTemplate(string template)
    {
        return !string.IsNullOrEmpty(template) &&
               template.StartsWith(Marker, StringComparison.OrdinalIgnoreCase);
    }

    public static List<CloudOcrQuery> FromJob(UserSettings jobSettings, Action<string> log)
    {
        var queries = new List<CloudOcrQuery>();

        if (jobSettings == null || jobSettings.ConfigFile == null)
            return queries;

        foreach (IndexField field in jobSettings.ConfigFile.Job.Index.FieldList)
        {
            if (field == null || string.IsNullOrEmpty(field.Name))
                continue;

            if (!IsQueryTemplate(field.Template))
                continue;

            var parts = field.Template.Substring(Marker.Length).Split('|');

            for (int i = 0; i < parts.Length; i++)
            {
                var question = parts[i].Trim();

                if (question.Length == 0)
                    continue;

                if (question.Length > MaxQuestionLength)
                {
                    if (log != null)
                        log(
                            "Query for \"" + field.Name + "\" is " + question.Length + " characters; " +
                            "the limit is " + MaxQuestionLength + ". Skipped.");

                    continue;
                }

                queries.Add(new CloudOcrQuery
                {
                    Alias = field.Name.Trim(),
                    Question = question
                });
            }
        }

        return queries;
    }

    /// <summary>
    /// Groups queries so no single request carries more than the service allows.
    /// </summary>
    public static List<List<CloudOcrQuery>> Batch(List<CloudOcrQuery> queries, int perRequest)
    {
        var batches = new List<List<CloudOcrQuery>>();

        if (queries == null || queries.Count == 0)
            return batches;

        if (perRequest < 1)
            perRequest = 1;

        for (int i = 0; i < queries.Count; i += perRequest)
        {
            batches.Add(queries.Skip(i).Take(perRequest).ToList());
        }

        return batches;
    }
}
