/*
 * Exception for a failed build of the dependency hierarchy; it passes its five values unchanged to
 * PackageManagerException, so Status stays FailedToResolve.
 */
namespace Peldera.SourceResolver.Exceptions
{
    public sealed class BuildDependenciesHierarchyException : PackageManagerException
    {
        public BuildDependenciesHierarchyException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) 
            : base(message, resolvingModuleType, command, error, output)
        {
            
        }
    }
}
