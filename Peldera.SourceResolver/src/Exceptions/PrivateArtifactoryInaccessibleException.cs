/*
 * Exception that reports a private artifact repository could not be reached, with its status fixed
 * to PrivateArtifactoryInaccessible.
 */
namespace Peldera.SourceResolver.Exceptions
{
    /// <summary>
    /// Reports that a private artifact repository could not be reached.
    /// </summary>
    public sealed class PrivateArtifactoryInaccessibleException: PackageManagerException
    {
        public override DependencyResolverStatus Status { get; } =
            DependencyResolverStatus.PrivateArtifactoryInaccessible;

        /// <summary>
        /// Used when a failed command is known; its text, error and output go to the base
        /// exception.
        /// </summary>
        public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) 
            : base(message, resolvingModuleType, command, error, output)
        {
            
        }

        /// <summary>
        /// Only the message goes to the base here, so the module type is set directly.
        /// </summary>
        public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType resolvingModuleType) : base(message)
        {
            ResolvingModuleType = resolvingModuleType;
        }
    }
}
