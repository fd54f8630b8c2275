namespace Peldera.SourceResolver
{
    /// <summary>
    /// Python 2 commands for bash: a "virtualenv -p python2" environment whose own pip installs
    /// the requirements. The tree comes from the pipdeptree on the PATH when it can read the
    /// environment through --python; otherwise pipdeptree 1.x, the last line for Python 2, is
    /// installed into the environment and left out of its own tree.
    /// </summary>
    public sealed class Pip2CommandsProvider : IPipServiceCommandsProvider
    {
        /// <summary>
        /// Top-level rows of packages that the environment and Python 2's standard library bring
        /// themselves; as dependencies of a requirement they stay.
        /// </summary>
        private const string EnvironmentPackagesPattern = "^(pip|setuptools|wheel|python|wsgiref)==";

        public string BuildInstallationTestCommand() => "python2 --version && virtualenv --version";

        public string BuildCreateVirtualEnvCommand(string envName) => $"virtualenv -p python2 {Pip3CommandsProvider.Quote(envName)}";

        public string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider) =>
            Pip3CommandsProvider.InstallRequirementCommand(envName, requirementId, extraArgumentsProvider);

        public string BuildInstallRequirementFileCommand(string envName, string requirementsFile) =>
            Pip3CommandsProvider.InstallRequirementFileCommand(envName, requirementsFile);

        public string BuildInstallDependencyTreeCommand(string envName) =>
            $"pipdeptree --python {Pip3CommandsProvider.EnvironmentPython(envName)} > /dev/null 2>&1 || {Pip3CommandsProvider.PipInstall(envName)} 'pipdeptree<2'";

        /// <summary>
        /// Prints the tree in pipdeptree's text form on standard output; warnings go to standard
        /// error.
        /// </summary>
        public string BuildResolveDependenciesCommand(string envName)
        {
            var environmentPipdeptree = Pip3CommandsProvider.Quote(envName + "/bin/pipdeptree");
            return $"set -o pipefail; if [ -x {environmentPipdeptree} ]; then {environmentPipdeptree} --exclude pipdeptree; " +
                   $"else pipdeptree --python {Pip3CommandsProvider.EnvironmentPython(envName)}; fi | {{ grep -v -i -E '{EnvironmentPackagesPattern}' || true; }}";
        }
    }
}
