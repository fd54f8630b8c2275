/*
 * Settings for the clients: server and authentication URLs, project teams, and the scan-report
 * wait delay, retry limit and old-results threshold.
 */
using System.Collections.Generic;

namespace Peldera.ScaAppClient
{
  public interface IScaAppClientConfiguration
  {
    int ScanReportWaitForFinishDelayInSeconds { get; set; }
    int ScanReportMaxRetires { get; set; }
    string ServerUrl { get; set; }
    string AuthenticationServerUrl { get; set; }
    IReadOnlyCollection<string> ProjectTeams { get; set; }
    int OldResultsThresholdMinutes { get; set; }
  }
}
