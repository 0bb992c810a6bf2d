using System;
using System.IO;

namespace Simple.OCRLlm;

/// <summary>
/// Copies a stream to a temporary PDF file that is deleted on dispose.
/// </summary>
internal sealed class TemporaryPdfFile : IDisposable
{
    public string FileName { get; private set; }

    public TemporaryPdfFile(Stream stream)
    {
        // A GUID name keeps concurrent jobs from sharing a file.
        FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");

        try
        {
            using (var file = File.Create(FileName))
            {
                stream.CopyTo(file);
            }
        }
        catch
        {
            // The caller never gets an instance to dispose, so a partial file has to be removed
            // here.
            File.Delete(FileName);
            throw;
        }
    }

    public void Dispose()
    {
        if (File.Exists(FileName))
            File.Delete(FileName);
    }
}
