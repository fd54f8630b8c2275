/*
 * Base for failures of a package manager step. It keeps the module type that ran, the command
 * line, its error and output text, and a Status that subclasses may override. Log writes the
 * message, the exception and those four values as one structured error entry.
 */
using System;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Exceptions
{
    public abstract class PackageManagerException : Exception
    {
        public ResolvingModuleType ResolvingModuleType { get; set; }
        
        public string Command { get; set; }

        public string Error { get; set; }
        
        public string Output { get; set; }
        
        public virtual DependencyResolverStatus Status { get; } =
            DependencyResolverStatus.FailedToResolve;
        
        protected PackageManagerException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) : base(message)
        {
            ResolvingModuleType = resolvingModuleType;
            Command = command;
            Error = error;
            Output = output;
        }
        
        /// <summary>
        /// The four detail properties stay null or default here, and a subclass using this
        /// constructor sets only what it needs.
        /// </summary>
        protected PackageManagerException(string message) : base(message)
        {
            
        }

        public void Log(IExtendedLogger logger)
        {
            logger.Error(Message, this, new { ResolvingModuleType, Command, Error, Output });
        }
    }
}
