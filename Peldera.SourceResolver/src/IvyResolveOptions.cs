/*
 * Immutable Ivy resolve options fixed to the IVY type, holding a build file path and the directory
 * passed in as the report files dir.
 */
using System;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class IvyResolveOptions : ResolveOptions, IIvyResolveOptions
    {
        public string BuildFileRelativePath { get; }
        public String ReportFilesDir { get; }

        public IvyResolveOptions(string buildFileRelativePath, String reportFilesDir)
            : base(DependencyType.IVY)
        {
            BuildFileRelativePath = buildFileRelativePath;
            ReportFilesDir = reportFilesDir;
        }
    }
}
