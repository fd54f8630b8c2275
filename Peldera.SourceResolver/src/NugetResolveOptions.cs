/*
 * Carries NuGet resolve options: an optional full path to a NuGet settings file, with the
 * dependency type fixed to NUGET.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Model;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class NugetResolveOptions : ResolveOptions
    {
        public Maybe<string> NugetConfigFullPath { get; }

        public NugetResolveOptions(Maybe<string> nugetConfigFullPath) : base(DependencyType.NUGET)
        {
            NugetConfigFullPath = nugetConfigFullPath;
        }
    }
}
