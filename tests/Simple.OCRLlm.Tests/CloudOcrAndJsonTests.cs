/*
 * Checks three parts of the cloud OCR code through their public helpers. The first turns job index
 * fields that have a query template into aliased questions and splits them into request batches.
 * The second maps a provider and model name to a feature and says which features yield page text.
 * The third writes an OcrDocument to JSON and reads it back. Every input is built in memory, and
 * the tests assert only on returned values and the log list.
 */
using System.Collections.Generic;
using System.Linq;
using Simple.Settings;
using Xunit;

namespace Simple.OCRLlm.Tests;

public class CloudOcrAndJsonTests
{
    [Fact]
    public void QueryTemplatesBecomeAliasedQuestionsInBatches()
    {
        var job = new UserSettings();
        // The first field holds two questions, a blank entry and a 201-character entry after an
        // upper-case marker. The second uses a lower-case marker, and the assertion shows it is
        // still accepted. The third has no marker and yields no query.
        job.ConfigFile.Job.Index.FieldList.AddRange(new[]
        {
            new IndexField { Name = " Total ", Template = "%QUERY%|What is the total?| |Who signed?|" + new string('x', 201), Type = "OCR" },
            new IndexField { Name = "Date", Template = "%query%When was it issued?", Type = "OCR" },
            new IndexField { Name = "Region", Template = "10,20,300,40|Not a question", Type = "OCR" }
        });
        var log = new List<string>();

        // Each rejected question adds one message to the log list through log.Add.
        var queries = CloudOcrQueries.FromJob(job, log.Add);

        // Aliases come out trimmed, so " Total " becomes "Total". The blank and over-long entries
        // are dropped, and order follows the field list, then the template.
        Assert.Equal(new[] { "Total:What is the total?", "Total:Who signed?", "Date:When was it issued?" },
            queries.Select(q => q.Alias + ":" + q.Question));
        // The log message quotes the untrimmed name. With a limit of 200, the 201 'x' characters
        // are over by one, so only that entry is skipped.
        Assert.Equal("Query for \"" + " Total " + "\" is 201 characters; the limit is 200. Skipped.", Assert.Single(log));
        // Three queries in batches of two give sizes 2 and 1. A batch size of zero still gives
        // three batches, and an empty list gives none.
        Assert.Equal(new[] { 2, 1 }, CloudOcrQueries.Batch(queries, 2).Select(b => b.Count));
        Assert.Equal(3, CloudOcrQueries.Batch(queries, 0).Count);
        Assert.Empty(CloudOcrQueries.Batch(new List<CloudOcrQuery>(), CloudOcrQueries.MaxQueriesPerRequest));
    }

    [Fact]
    public void ModelFeaturesAndWhichOfThemGivePageText()
    {
        // An unknown model name yields null rather than an exception.
        Assert.Equal(CloudOcrFeature.Queries, CloudOcrFeatures.FromModelName("AWS", "Queries"));
        Assert.Equal(CloudOcrFeature.Layout, CloudOcrFeatures.FromModelName("Azure", "Layout"));
        Assert.Null(CloudOcrFeatures.FromModelName("Azure", "no-such-model"));
        // Read and Layout produce page text and Forms does not, so only the first two can feed
        // text to later steps.
        Assert.True(CloudOcrFeatures.ProducesPageText(CloudOcrFeature.Read));
        Assert.True(CloudOcrFeatures.ProducesPageText(CloudOcrFeature.Layout));
        Assert.False(CloudOcrFeatures.ProducesPageText(CloudOcrFeature.Forms));
    }

    [Fact]
    public void OcrDocumentSurvivesAJsonRoundTrip()
    {
        var document = new OcrDocument();
        var page = new OcrPage { PageNumber = 2, Text = "Total: 55.50" };
        page.Words.Add(new OcrWord { Text = "55.50", Left = 120, Top = 40.5f, Width = 48, Height = 12, Confidence = 0.93f });
        page.Lines.Add(new OcrLine { Text = "Total: 55.50", Left = 60, Top = 40.5f, Width = 108, Height = 12 });
        document.Pages.Add(page);
        document.KeyValuePairs.Add(new OcrKeyValuePair { Key = "Total", Value = "55.50", Confidence = 0.9f });

        var json = OcrJsonSerializer.ToJson(document);

        // The round trip is checked by writing the JSON a second time and comparing strings, so
        // any property that FromJson drops or alters changes the second string.
        Assert.Equal(json, OcrJsonSerializer.ToJson(OcrJsonSerializer.FromJson(json)));
        // The float confidence must come back exactly as 0.93f, not merely close to it.
        Assert.Equal(0.93f, OcrJsonSerializer.FromJson(json).Pages[0].Words[0].Confidence);
    }
}
