namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// The results of the latest finished scan of a project, as the JSON document the server sent.
    /// </summary>
    public sealed class SastScanResults
    {
        public SastScanResults(string resultsJson)
        {
            ResultsJson = resultsJson;
        }

        public string ResultsJson { get; }
    }
}
