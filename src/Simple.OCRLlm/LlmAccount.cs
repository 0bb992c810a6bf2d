namespace Simple.OCRLlm
{
    /// <summary>
    /// The AI account one LLM call uses: the job's own, or this computer's default.
    /// </summary>
    public class LlmAccount
    {
        public string Provider { get; set; }

        public string Endpoint { get; set; }

        public string Model { get; set; }

        public string Key { get; set; }
    }
}
