/*
 * Adds logging, report-polling and exit-code settings; the OldResultsThresholdMinutes default of
 * 20160 equals 14 days.
 */
using Config.Net;

namespace ScaResolver.Configuration
{
	public interface IScaResolverConfiguration : IMultiSourceConfiguration
	{
		[Option(DefaultValue = "logs")]
		string LogsDirectory { get; }

		[Option(DefaultValue = 5)]
		int ScanReportWaitForFinishDelayInSeconds { get; }

		[Option(DefaultValue = int.MaxValue)]
		int ScanReportMaxRetires { get; }

		string ScaAppUrl { get; set; }

		[Option(DefaultValue = 20160)]
		int OldResultsThresholdMinutes { get; set; }
		
		[Option(DefaultValue = false)]
		bool BypassExitCode { get; set; }
	}
}
