using System.Collections.Generic;
using Peldera.Common;
using Peldera.Infra;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    ///     Represents resolving options for Pip resolving
    /// </summary>
    public sealed class PipResolveOptions : ResolveOptions
    {
        /// <summary>
        /// The default Python version to use.
        /// </summary>
        public static readonly PythonVersion DefaultPythonVersion = PythonVersion.V3;

        /// <summary>
        /// The default Python version to use if re-detection is needed (more exactly, during detection fallback).
        /// </summary>
        public static readonly PythonVersion FallbackPythonVersion = PythonVersion.V2;
        
        /// <summary>
        /// Default python versions, ordered by priority (first = highest priority).
        /// </summary>
        public static readonly IEnumerable<PythonVersion> DefaultVersionsByPriority =
            new List<PythonVersion> { DefaultPythonVersion, FallbackPythonVersion }.AsReadOnly();

        /// <summary>
        ///     Ctor
        /// </summary>
        public PipResolveOptions() : base(DependencyType.PYTHON)
        {
        }

        /// <summary>
        /// Defaults to Flexible then None; the analyzer replaces this with a single version when a
        /// path mapping matches.
        /// </summary>
        public IEnumerable<PythonVersion> VersionsByPriority { get; set; } = DefaultVersionsByPriority;
    }
}
