namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Settings of the SAST results client.
    /// </summary>
    public interface ISastClientConfiguration
    {
        /// <summary>
        /// How many times a request that failed for a passing reason (server unreachable, timed out,
        /// 5xx, 408, 429) is tried again. Wrong credentials, unknown projects and bad settings are not.
        /// </summary>
        int Retries { get; }

        /// <summary>
        /// The pause, in seconds, before the server is asked again after a passing failure.
        /// </summary>
        int StatusCheckIntervalInSeconds { get; }

        /// <summary>
        /// How many requests for SAST results run at the same time; further ones wait for a free place.
        /// </summary>
        int ParallelScans { get; }

        /// <summary>
        /// The time, in minutes, a request may take in all (waiting and retries included); zero or
        /// less means no limit.
        /// </summary>
        int ScanTimeoutInMinutes { get; }

        /// <summary>
        /// Results of a scan that finished longer ago than this many minutes are old; zero or less
        /// means results never are.
        /// </summary>
        int OldResultsThresholdMinutes { get; }

        ISastEnvironmentVariableNames SastEnvironmentVariableNames { get; }

        /// <summary>
        /// Languages whose results are dropped, separated by commas, semicolons or bars; matched
        /// without regard to case.
        /// </summary>
        string SastUnSupportedLanguagesString { get; }
    }
}
