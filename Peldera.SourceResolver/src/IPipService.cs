/*
 * Disposable pip service contract that resolves a requirements file into text tree rows under a
 * diagnostics scope.
 */
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using System;

namespace Peldera.SourceResolver
{
    public interface IPipService : IDependencyService, IDisposable
    {
        DependencyServiceResolutionResult<PipTextTreeRow> ResolveDependencies(string requirementsFilePath, IScanMetadataCollectionScope scope);
    }
}
