using System;
using Newtonsoft.Json;

namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// A scan of a SAST project, as the server describes it.
    /// </summary>
    public sealed class SastScan
    {
        /// <summary>
        /// The status of a scan whose results can be read.
        /// </summary>
        public const string FinishedStatus = "Finished";

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Finished, Running or Failed.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("finishedOn")]
        public DateTimeOffset? FinishedOn { get; set; }

        public bool IsFinished => string.Equals(Status, FinishedStatus, StringComparison.OrdinalIgnoreCase);
    }
}
