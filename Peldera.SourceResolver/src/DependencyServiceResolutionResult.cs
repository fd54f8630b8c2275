/*
 * Packages the dependencies produced by one resolver with a flag for partial results and the
 * manifest's relative path. Deconstruct lets callers write var (deps, partial) = result.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Peldera.Infra;
using Peldera.SourceResolver.Model.Internal;


namespace Peldera.SourceResolver
{
    public class DependencyServiceResolutionResult<TDependency> : IManifestFileResolveParams
    {
        /// <summary>
        /// Starts as an empty immutable list, so it can be enumerated without a null check until
        /// someone assigns null.
        /// </summary>
        public IReadOnlyCollection<TDependency> Dependencies { get; set; } = ImmutableList<TDependency>.Empty;

        public bool IsPartialResult { get; set; }

        public string ManifestFileRelativePath { get; set; }

        public void Deconstruct(out IReadOnlyCollection<TDependency> dependencies, out bool isPartialResult)
        {
            dependencies = Dependencies;
            isPartialResult = IsPartialResult;
        }
    }
}
