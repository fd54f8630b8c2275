/*
 * Declares the client's settings: server and authentication URLs, project teams, proxies keyed by
 * type, the wait delay and retry limit for scan reports, an old-results threshold in minutes, and
 * an exit-code bypass flag.
 */
using System.Collections.Generic;
using Peldera.SourceResolver;

namespace ScaAppClient
{
    public interface IScaAppClientConfiguration
    {
        public int ScanReportWaitForFinishDelayInSeconds { get; set; }
        public int ScanReportMaxRetires { get; set; }
        public string ServerUrl { get; set; }
        public string AuthenticationServerUrl { get; set; }
        public IReadOnlyCollection<string> ProjectTeams { get; set; }
        public int OldResultsThresholdMinutes { get; set; }
        public bool BypassExitCode { get; set; }
        public IDictionary<ProxyType, Proxy> Proxies { get; set; }
    }
}
