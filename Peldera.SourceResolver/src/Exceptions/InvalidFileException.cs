/*
 * Exception for an invalid file; it passes its five values unchanged to PackageManagerException
 * and so reports FailedToResolve.
 */
namespace Peldera.SourceResolver.Exceptions
{
    public sealed class InvalidFileException : PackageManagerException
    {
        public InvalidFileException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) 
            : base(message, resolvingModuleType, command, error, output)
        {

        }
    }
}
