using System;
using System.Collections.Generic;
using Peldera.Infra;
using Microsoft.Extensions.FileSystemGlobbing.Internal;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Scan-level data saved with the result.
    /// </summary>
    public sealed class ScanMetadata
    {
        public string ScanPath { get; set; }

        /// <summary>
        /// The date and time the scan started
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The command-line scan arguments.
        /// </summary>
        public ScanArguments ScanArguments { get; set; }

        /// <summary>
        /// Diagnostics retrieved during scan execution.
        /// </summary>
        public IDictionary<string, object> ScanDiagnostics { get; set; }
    }
}
