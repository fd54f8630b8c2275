/*
 * Exception for a failed dependency install; its five values go unchanged to
 * PackageManagerException, which keeps them for Log and reports FailedToResolve.
 */
namespace Peldera.SourceResolver.Exceptions
{
    public sealed class InstallDependenciesFailureException : PackageManagerException
    {
        public InstallDependenciesFailureException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) 
            : base(message, resolvingModuleType, command, error, output)
        {
            
        }
    }
}
