/*
 * Wraps the Go CLI through the command-line service. GenerateGoSum runs the download command at
 * once and only warns on failure. GenerateGraph does not execute anything: it returns arguments
 * for a later step to run. GenerateGraphError records a diagnostic and returns, but does not
 * throw, the exception that describes a failed graph run.
 */
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Services;
using Microsoft.Extensions.Logging;

namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public sealed class GoModulesCommandExecutor : IGoModulesCommandExecutor
    {
        private const string DownloadDependenciesCommand = "go mod download";
        private const string GenerateDependencyGraphCommand = "go mod graph";

        private readonly ICommandLineService _commandLineService;
        private readonly IExtendedLogger _logger;

        public GoModulesCommandExecutor(ICommandLineService commandLineService, IExtendedLogger logger)
        {
            _commandLineService = commandLineService;
            _logger = logger;
        }

        public void GenerateGoSum(string workingDirectory)
        {
            // The command runs synchronously in the manifest's directory. A nonzero exit code is
            // only logged, so resolution goes on and the graph command may still succeed.
            var output = _commandLineService.ExecuteCommand(workingDirectory, DownloadDependenciesCommand);

            if (output.ExitCode != 0)
            {
                _logger.LogWarning("Failed to download the dependencies");
            }
        }

        public DependencyCommandArguments<TServiceMarker> GenerateGraph<TServiceMarker>(string workingDirectory, string manifestFile)
        {
            // RetrieveAllOutput is set so that whichever step runs this command keeps the full
            // graph text for the parser.
            return new DependencyCommandArguments<TServiceMarker>(workingDirectory, GenerateDependencyGraphCommand, string.Empty, manifestFile){RetrieveAllOutput = true};
        }

        public System.Exception GenerateGraphError(string processOutput, string processError,
            IScanMetadataCollectionScope diagnosticsScope)
        {
            var exceptionMessage = "Failed to run go mod graph command";
            // Recording the diagnostic is a side effect on the caller's scope. The caller has to
            // throw the exception that is returned.
            diagnosticsScope.AddDiagnosticStringValue(
                "processOutput_Failure",
                "Graph generation failed");

            return new InstallDependenciesFailureException(exceptionMessage, ResolvingModuleType.GoModules,
                GenerateDependencyGraphCommand, processError, processOutput);
        }
    }
}
