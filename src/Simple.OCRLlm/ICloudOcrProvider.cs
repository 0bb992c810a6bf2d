/*
 * Contract for a cloud OCR backend: its name, a per-feature support check, extraction from source
 * to dest, and line geometry as JSON.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Simple.Settings;

namespace Simple.OCRLlm
{
    public interface ICloudOcrProvider
    {
        string Name { get; }
        bool Supports(CloudOcrFeature feature);
        void Extract(string source, string dest, CloudOcrFeature feature, string model, System.Collections.Generic.IList<CloudOcrQuery> queries);
        string GetLineGeometryJson(string source);
    }
}
