using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Simple.FileFunctions;

/// <summary>
/// The program's diagnostic log: each message with its level, to <see cref="Trace"/>.
/// </summary>
public static class Diag
{
    public static void Info(string message)
    {
        Trace.WriteLine(message, "Info");
    }

    public static void Warn(string message)
    {
        Trace.WriteLine(message, "Warning");
    }

    public static void Verbose(string message)
    {
        Trace.WriteLine(message, "Verbose");
    }
}

public static class Strings
{
    /// <summary>The exception's message and its inner exceptions' messages, joined by the separator.</summary>
    public static string ExMessage(Exception ex, string separator)
    {
        var messages = new List<string>();
        for (var current = ex; current != null; current = current.InnerException)
            messages.Add(current.Message);

        return string.Join(separator, messages);
    }
}

public static class Files
{
    /// <summary>
    /// Deletes a file, retrying for up to <paramref name="timeoutMilliseconds"/> while it is locked.
    /// A missing file is a failure unless <paramref name="ignoreMissing"/>; a failure throws when
    /// <paramref name="throwOnFailure"/>, and is logged otherwise.
    /// </summary>
    public static void Delete(string path, bool ignoreMissing, bool throwOnFailure, int timeoutMilliseconds)
    {
        var waited = 0;

        try
        {
            if (!File.Exists(path))
            {
                if (ignoreMissing)
                    return;

                throw new FileNotFoundException("There is no file to delete.", path);
            }

            while (true)
            {
                try
                {
                    File.Delete(path);
                    return;
                }
                catch (IOException) when (waited < timeoutMilliseconds)
                {
                    Thread.Sleep(100);
                    waited += 100;
                }
            }
        }
        catch (Exception ex) when (!throwOnFailure)
        {
            Diag.Warn("Could not delete " + path + ": " + Strings.ExMessage(ex, " - "));
        }
    }
}

public static class FileTypes
{
    public static bool IsPDF(string path)
    {
        return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The path with another extension, such as a document's sidecar text file.</summary>
    public static string SetType(string path, string type)
    {
        return Path.ChangeExtension(path, type);
    }
}
