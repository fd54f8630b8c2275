namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// The results of the latest finished scan of a project, as the JSON document the server sent.
    /// </summary>
    public sealed class SastScanResults
    {
        public SastScanResults(SastProject project, SastScan scan, bool isOld, string resultsJson)
        {
            Project = project;
            Scan = scan;
            IsOld = isOld;
            ResultsJson = resultsJson;
        }

        public SastProject Project { get; }

        public SastScan Scan { get; }

        /// <summary>
        /// True when the scan finished longer ago than the old-results threshold.
        /// </summary>
        public bool IsOld { get; }

        public string ResultsJson { get; }
    }
}
