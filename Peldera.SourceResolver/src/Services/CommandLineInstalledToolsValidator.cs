/*
 * Checks whether the tool that a resolver needs is installed, mostly by running a version command
 * and reporting whether it succeeded. The dependency type picks the tool. For Maven, the
 * consumer's generic type definition also chooses between the mvn command line and a native
 * resolver executable. Any other combination throws ArgumentOutOfRangeException.
 */
using System;
using System.IO;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.SourceResolver.DependencyManagerServices.Maven;
using Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;

namespace Peldera.SourceResolver.Services
{
    public sealed class CommandLineInstalledToolsValidator : IInstalledToolsValidator
    {
        private readonly ICommandLineService _commandLineService;

        public CommandLineInstalledToolsValidator(ICommandLineService commandLineService)
        {
            _commandLineService = commandLineService;
        }
        
        public bool IsAvailableFor<TToolConsumer>(DependencyType dependencyType, TToolConsumer toolConsumer)
        {
            // GetGenericTypeDefinition throws for a non-generic TToolConsumer, so every call needs
            // a generic consumer type, even for IVY or Go modules; e.g. MavenActivator<X> becomes
            // MavenActivator<>.
            Type consumerType = typeof(TToolConsumer).GetGenericTypeDefinition();
            switch (dependencyType)
            {
                case DependencyType.MAVEN:
                    if (consumerType == typeof(MavenActivator<>))
                    {
                        return _commandLineService.IsCommandSuccessfullyExecuted("mvn --version");
                    }

                    // The native path counts as available only on Linux and only when the resolver
                    // executable already exists on disk; no command is run.
                    if (consumerType == typeof(NativeMavenApiActivator<>))
                    {
                        return OperatingSystem.IsLinux() && File.Exists(MavenResolution.MavenResolverExecutablePath);
                    }
                    // A Maven consumer of any other type leaves the switch here and reaches the
                    // throw below.
                    break;
                case DependencyType.IVY:
                    return _commandLineService.IsCommandSuccessfullyExecuted("ant -version");
                case DependencyType.SWIFTPM:
                    return _commandLineService.IsCommandSuccessfullyExecuted("swift package --version");
                case DependencyType.COCOAPODS:
                    return _commandLineService.IsCommandSuccessfullyExecuted("pod --version --allow-root");
                case DependencyType.GOMODULES:
                    return _commandLineService.IsCommandSuccessfullyExecuted("go version");
                
            }

            throw new ArgumentOutOfRangeException(nameof(dependencyType), dependencyType,
                $"Validating tool availability for dependency type {dependencyType} by {typeof(TToolConsumer)} is not supported yet");
        }
    }
}
