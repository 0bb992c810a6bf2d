/*
 * Wraps an LLM call so that a reply failing the JSON check is requested again, and transient
 * failures are retried after a back-off. LlmHttpStatusException keeps the HTTP status so
 * IsTransient can tell a 503 or 429 from a 400 or 401. A non-transient exception leaves at once.
 * After the last attempt, the most recent failure is thrown: either the stored exception, or an
 * InvalidOperationException quoting the last invalid reply.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Simple.FileFunctions;

namespace Simple.OCRLlm;

/// <summary>
/// An HTTP status failure, preserved as its status code.
/// </summary>
internal sealed class LlmHttpStatusException : HttpRequestException
{
    public HttpStatusCode StatusCode { get; }

    public LlmHttpStatusException(string message, HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }
}

/// <summary>
/// Retries a call whose answer was not valid JSON, and retries transient HTTP
/// failures after a back-off. Any other failure propagates immediately.
/// </summary>
internal static class LlmRetry
{
    /// <summary>
    /// Delay before the next attempt, indexed by attempt number and clamped to the last entry; with
    /// the default 3 attempts only 2000 and 5000 ms are ever used.
    /// </summary>
    private static readonly int[] BackoffMs = { 2000, 5000, 10000 };

    public static async Task<string> ExecuteWithJsonRetryAsync(
        Func<Task<string>> call,
        bool requireJson = true,
        int attempts = 3)
    {
        Exception last = null;
        string invalid = null;

        for (int attempt = 0; attempt < attempts; attempt++)
        {
            var transientFailure = false;

            try
            {
                var result = await call();

                // Plain-text requests are not checked for valid JSON.
                if (!requireJson || JsonResponseValidator.IsValidJson(result))
                    return JsonCleaner.Clean(result);

                // Clearing last makes an invalid reply the reported failure when it is the latest
                // outcome, even if an earlier attempt threw.
                invalid = result;
                last = null;

                // An invalid-JSON reply is retried immediately, without a back-off.
                Diag.Warn(
                    "LLM response was not valid JSON (attempt " +
                    (attempt + 1) + " of " + attempts + "), " +
                    (result ?? string.Empty).Length + " characters: " + Excerpt(result));
            }
            catch (Exception ex)
            {
                last = ex;

                if (!IsTransient(ex))
                    throw;

                transientFailure = true;
            }

            // The final attempt never waits, since no call follows it. Three transient failures
            // wait 2000 ms, then 5000 ms, then throw.
            if (transientFailure && attempt < attempts - 1)
                await Task.Delay(BackoffMs[Math.Min(attempt, BackoffMs.Length - 1)]);
        }

        if (last != null)
            throw last;

        throw new InvalidOperationException(
            "The AI service did not return valid JSON after " + attempts +
            " attempts. Last response: " + Excerpt(invalid));
    }

    private static string Excerpt(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "(empty)";

        text = text.Replace('\r', ' ').Replace('\n', ' ');

        return text.Length <= 400 ? text : text.Substring(0, 400) + "...";
    }

    /// <summary>
    /// The status-code check must come first: LlmHttpStatusException is itself an
    /// HttpRequestException, and the branch below would otherwise treat every status, such as 400,
    /// as transient.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        var http = ex as LlmHttpStatusException;

        if (http != null)
        {
            int code = (int)http.StatusCode;

            // Retries server errors (500 and above), 429 and 408; every other status propagates at
            // once.
            return code >= 500 || code == 429 || code == 408;
        }

        // Transport-level failure or timeout.
        if (ex is HttpRequestException || ex is TaskCanceledException)
            return true;

        // A malformed response body.
        if (ex is JsonException)
            return true;

        return false;
    }
}
