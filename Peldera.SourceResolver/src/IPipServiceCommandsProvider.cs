/*
 * Builds the pip command strings a resolution needs: an installation test, creating a virtual
 * environment, installing one requirement or a requirements file, installing the dependency tree,
 * and resolving dependencies, each but the first inside a named environment.
 */
namespace Peldera.SourceResolver
{
    public interface IPipServiceCommandsProvider
    {
        string BuildInstallationTestCommand();
        string BuildCreateVirtualEnvCommand(string envName);
        string BuildInstallRequirementCommand(string envName, string requirementId, IPipExtraArgumentsProvider extraArgumentsProvider);
        string BuildInstallRequirementFileCommand(string envName, string requirementsFile);
        string BuildInstallDependencyTreeCommand(string envName);
        string BuildResolveDependenciesCommand(string envName);
    }
}
