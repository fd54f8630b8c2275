/*
 * Exception for a missing or failed prerequisite; it reports PrerequisiteFailed unless the third
 * constructor passes another status.
 */
namespace Peldera.SourceResolver.Exceptions
{
    public sealed class PrerequisiteException : PackageManagerException
    {
        /// <summary>
        /// A get-only auto-property, so constructors can still assign it; reading Status through
        /// the base type returns this value instead of FailedToResolve.
        /// </summary>
        public override DependencyResolverStatus Status { get; } =
            DependencyResolverStatus.PrerequisiteFailed;

        public PrerequisiteException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) 
            : base(message, resolvingModuleType, command, error, output)
        {
            
        }
        
        /// <summary>
        /// Sets only the module type; command, error and output stay null.
        /// </summary>
        public PrerequisiteException(string message, ResolvingModuleType moduleType) : base(message)
        {
            ResolvingModuleType = moduleType;
        }
            
        public PrerequisiteException(string message, ResolvingModuleType moduleType, DependencyResolverStatus statusOverride) : base(message)
        {
            ResolvingModuleType = moduleType;
            Status = statusOverride;
        }
    }
}
