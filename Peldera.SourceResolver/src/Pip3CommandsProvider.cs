using System.IO;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Python 3 commands for bash: a "python3 -m venv" environment whose own pip installs the
    /// requirements, and pipdeptree reading that environment from outside through --python, so
    /// the tree holds only what the requirements brought. pipdeptree is the one on the PATH when
    /// it can read the environment; otherwise it is installed into a tool environment inside the
    /// environment folder, which goes away with it.
    /// </summary>
    public sealed class Pip3CommandsProvider : IPipServiceCommandsProvider
    {
        private const string PipOptions = "--disable-pip-version-check";
        private const string ToolEnvironmentFolderName = "pipdeptree";

        /// <summary>
        /// Top-level rows of packages that the environment brings itself; as dependencies of a
        /// requirement they stay.
        /// </summary>
        private const string EnvironmentPackagesPattern = "^(pip|setuptools|wheel)==";

        public string BuildInstallationTestCommand() => "python3 -m ensurepip --version";

        public string BuildCreateVirtualEnvCommand(string envName) => $"python3 -m venv {Quote(envName)}";

        public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider) =>
            InstallRequirementCommand(envName, requirementId, extraArgumentsProvider);

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile) =>
            InstallRequirementFileCommand(envName, requirementsFile);

        public string BuildInstallDependencyTreeCommand(string envName)
        {
            var toolEnvironment = ToolEnvironment(envName);
            return $"pipdeptree --python {EnvironmentPython(envName)} > /dev/null 2>&1 || " +
                   $"{{ python3 -m venv {Quote(toolEnvironment)} && {Quote(toolEnvironment + "/bin/pip")} install {PipOptions} pipdeptree; }}";
        }

        /// <summary>
        /// Prints the tree in pipdeptree's text form on standard output; warnings go to standard
        /// error.
        /// </summary>
        public string BuildResolveDependenciesCommand(string envName)
        {
            var toolPipdeptree = Quote(ToolEnvironment(envName) + "/bin/pipdeptree");
            var python = EnvironmentPython(envName);
            return $"set -o pipefail; if [ -x {toolPipdeptree} ]; then {toolPipdeptree} --python {python}; " +
                   $"else pipdeptree --python {python}; fi | {{ grep -v -i -E '{EnvironmentPackagesPattern}' || true; }}";
        }

        /// <summary>
        /// The environment's own pip installs, with the extra index options of the requirements
        /// file when there are any; shared by both Python versions.
        /// </summary>
        internal static string InstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider)
        {
            var extraArguments = extraArgumentsProvider?.GetArguments();
            return string.IsNullOrWhiteSpace(extraArguments)
                ? $"{PipInstall(envName)} {requirementId}"
                : $"{PipInstall(envName)} {extraArguments} {requirementId}";
        }

        internal static string InstallRequirementFileCommand(string envName, string requirementsFile) =>
            $"{PipInstall(envName)} -r {Quote(Path.GetFullPath(requirementsFile))}";

        internal static string PipInstall(string envName) => $"{Quote(envName + "/bin/pip")} install {PipOptions}";

        private static string ToolEnvironment(string envName) => envName + "/" + ToolEnvironmentFolderName;

        /// <summary>
        /// The environment's interpreter as an absolute path, since pipdeptree may run it from
        /// another directory.
        /// </summary>
        internal static string EnvironmentPython(string envName)
        {
            var python = Quote(envName + "/bin/python");
            return Path.IsPathRooted(envName) ? python : "\"$PWD\"/" + python;
        }

        internal static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
    }
}
