/*
 * Contract for Go modules commands: generating go.sum in a working directory, building the command
 * arguments that produce the module graph, and turning graph process output and error text into an
 * exception, with a diagnostics scope.
 */
using System;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public interface IGoModulesCommandExecutor
    {
        public void GenerateGoSum(string workingDirectory);

        public DependencyCommandArguments<TServiceMarker> GenerateGraph<TServiceMarker>(string workingDirectory, string manifestFile);

        public Exception GenerateGraphError(string processOutput, string processError, IScanMetadataCollectionScope diagnosticsScope);
    }
}
