using System.Linq;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Runs "lerna bootstrap" (lerna 6 or older) to install the packages of a monorepo without
    /// running their scripts.
    /// </summary>
    public sealed class LernaService : ILernaService
    {
        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private const string LernaVersionCommand = "lerna --version";

        /// <summary>
        /// --ignore-scripts skips the packages' lifecycle scripts and is passed on to npm install.
        /// --hoist comes first so that no following word is taken for its optional glob.
        /// --no-ci keeps a CI environment from turning the install into npm ci, which writes no
        /// lock file for the hoisted packages.
        /// </summary>
        private const string LernaBootstrapCommand = "lerna bootstrap";
        private const string HoistFlag = "--hoist";
        private const string IgnoreScriptsFlag = "--ignore-scripts";
        private const string NoCiFlag = "--no-ci";

        private readonly ICommandLineService _commandLineService;
        private readonly IScanArguments _scanArguments;

        public LernaService(ICommandLineService commandLineService, IScanArguments scanArguments)
        {
            _commandLineService = commandLineService;
            _scanArguments = scanArguments;
        }

        public bool IsInstalled() => _commandLineService.IsCommandSuccessfullyExecuted(LernaVersionCommand);

        /// <summary>
        /// Bootstraps the monorepo in dirPath; the lerna additional parameters come last. Failures
        /// are raised as npm failures, LernaNotAvailable when lerna cannot be run.
        /// </summary>
        public void RunBootstrapCommand(string dirPath, bool useHoistFlag)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.LERNA, out var additionalParameters);
            var command = string.Join(" ", new[]
                {
                    LernaBootstrapCommand,
                    useHoistFlag ? HoistFlag : null,
                    NoCiFlag,
                    IgnoreScriptsFlag,
                    additionalParameters?.Trim(),
                }
                .Where(part => !string.IsNullOrEmpty(part)));

            Logger.Info($"Executing `{command}` in workingDirectory={dirPath}");
            var processOutput = _commandLineService.ExecuteCommand(dirPath, command, true);
            if (processOutput.ExitCode != 0)
            {
                throw NpmService.ParseInstallCommandError(processOutput, command, "Failed to bootstrap the lerna packages", DependencyResolverStatus.LernaNotAvailable);
            }
        }
    }
}
