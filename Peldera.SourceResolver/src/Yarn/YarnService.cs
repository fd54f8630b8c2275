/*
 * Runs the yarn CLI for a project folder. IsInstalled reports whether "yarn --version" succeeds.
 * RunBuildCommand runs "yarn install", adding --production when dev dependencies are ignored and
 * appending any extra scan arguments set for YARN. A non-zero exit raises
 * BuildDependenciesHierarchyException, which carries the command and the process's error and
 * output.
 */
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver.Yarn
{
    public sealed class YarnService : IYarnService, IDependencyService
    {
        private readonly IScanArguments _scanArguments;
        public DependencyType DependencyType => DependencyType.YARN;
        private readonly ICommandLineService _commandLineService;
        private const string InstallCommandParameter = "install --ignore-scripts";
        private const string InstallCommandNoDevDependenciesParameter = "install --production --ignore-scripts";
        private static IExtendedLogger Logger { get; } = LogManager.GetCurrentClassLogger();

        public YarnService(ICommandLineService commandLineService, IScanArguments scanArguments)
        {
            _commandLineService = commandLineService;
            _scanArguments = scanArguments;
        }

        public bool IsInstalled() => _commandLineService.IsCommandSuccessfullyExecuted("yarn --version");

        public void RunBuildCommand(string dirPath,
            bool ignoreDevDependencies = false)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.YARN, out var additionalInstallationParameters);
            // For example, ignoreDevDependencies true with no extra arguments gives "install
            // --production --ignore-scripts " with a trailing space.
            var installationParameters = $"{(ignoreDevDependencies ? InstallCommandNoDevDependenciesParameter : InstallCommandParameter)} {additionalInstallationParameters}";

            var result = ExecuteYarnCommand(dirPath, installationParameters, true);
            
            if (result.ExitCode != 0)
            {
                // The exception records the full yarn command together with the captured error and
                // output for diagnosis.
                throw new BuildDependenciesHierarchyException("Failed build project using yarn", 
                    ResolvingModuleType.Yarn, 
                    $"yarn {installationParameters}", 
                    result.Error, 
                    result.Output
                );
            }
        }
        
       private ProcessOutput ExecuteYarnCommand(string workingDirectory, string args, bool retrieveOutput = false)
       {
           // Every call is prefixed with "yarn", and the command is logged before it runs.
           var command = $"yarn {args}";

           Logger.Info($"Executing `{command}` in workingDirectory={workingDirectory}");
           return _commandLineService.ExecuteCommand(workingDirectory, command, retrieveOutput);
       }
    }
}
