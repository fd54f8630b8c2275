using Peldera.Infra;
using Peldera.SastCorrelationInfra;

namespace ScaResolver.Configuration
{
    public sealed class SastClientConfiguration : ISastClientConfiguration
    {
        /// <summary>
        /// Fixed values; only the old-results threshold is settable, and it defaults to zero.
        /// </summary>
        public string SastProxyHost => "http://nohost";
        public string SastProxyApiVersion => "v1";
        public int Retries => 1;
        public int StatusCheckIntervalInSeconds => 1;
        public int ParallelScans => 1;
        public int ScanTimeoutInMinutes => 2;

        [ConfigurationOptions(AllowDefault = true)]
        public int OldResultsThresholdMinutes { get; set; }
        
        [ConfigurationOptions(AllowDefault = true)]
        public ISastEnvironmentVariableNames SastEnvironmentVariableNames { get; } = new SastEnvironmentVariableNames();

        /// <summary>
        /// The unsupported-languages list is a plain string holding one language by default.
        /// </summary>
        public string SastUnSupportedLanguagesString { get; set; } = "JavaScript";
    }

    public sealed class SastEnvironmentVariableNames : ISastEnvironmentVariableNames
    {
        public string SastServerUrlKeyName => "surl";
        public string SastServerUserKeyName => "susr";
        public string SastProjectIdKeyName => "sproject";
        /// <summary>
        /// The empty key name means no variable is read for the project name here.
        /// </summary>
        public string SastProjectNameKeyName => string.Empty;
        public string SastCredentialsTypeKeyName => "scredstype";
        public string SastCredentialsValueKeyName => "scredsval";
    }
}
