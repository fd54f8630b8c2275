/*
 * Resolver contract that adds resolution to the pattern and type description. Both methods take
 * the same four inputs, but ResolveDependenciesNewTree puts scope and options first.
 */
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    public interface IDependencyResolver : IDependencyResolutionConfiguration
    {
        DependencyResolutionResult ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope);

        DependencyResolutionResult ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory, 
            string relativeFilePath);
    }
}
