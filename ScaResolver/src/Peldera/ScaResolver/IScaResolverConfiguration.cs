/*
 * Adds logging, report-polling and result-age settings to the scanning configuration, each with a
 * Config.Net default where one is given.
 */
using Config.Net;

namespace Peldera.ScaResolver
{
    /// <summary>
    /// An abstraction over config related to source-resolving and upload
    /// </summary>
    public interface IScaResolverConfiguration : IMultiSourceConfiguration
    {
        [Option(DefaultValue = "logs")]
        string LogsDirectory { get; }

        [Option(DefaultValue = 5)]
        int ScanReportWaitForFinishDelayInSeconds { get; }

        [Option(DefaultValue = int.MaxValue)]
        int ScanReportMaxRetires { get; }

        string ScaAppUrl { get; set; }

        /// <summary>
        /// 14 * 24 * 60 = 20160 minutes, which is fourteen days.
        /// </summary>
        [Option(DefaultValue = 14 * 24 * 60)]
        int OldResultsThresholdMinutes { get; set; }
    }
}
