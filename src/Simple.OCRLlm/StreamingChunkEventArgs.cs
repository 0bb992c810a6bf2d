using System;

namespace Simple.OCRLlm
{
    /// <summary>
    /// Event arguments for streaming progress.
    /// </summary>
    public sealed class StreamingChunkEventArgs : EventArgs
    {
        /// <summary>
        /// Instances are reported through the IProgress passed to
        /// IStreamingLlmProvider.AnalyzeAsync.
        /// </summary>
        public string Text { get; set; }
        public bool IsComplete { get; set; }
        public int EstimatedTokens { get; set; }
    }
}
