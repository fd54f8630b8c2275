using Autofac;
using Autofac.Builder;
using Microsoft.Extensions.Logging;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Implementations;

namespace Peldera.CommandLineExecution.Autofac
{
    /// <summary>
    /// Registration of the command-line service in an Autofac container.
    /// </summary>
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Registers <see cref="LocalCommandLineService"/> as <see cref="ICommandLineService"/>,
        /// always built with an ILogger, an ICommandExecutionInterceptor and an
        /// IFileSystemUtility, so a missing registration fails the resolution instead of running
        /// commands outside the caller's context. Lifetime and the logger are left to the caller.
        /// </summary>
        public static IRegistrationBuilder<LocalCommandLineService, ConcreteReflectionActivatorData, SingleRegistrationStyle>
            RegisterLocalCommandLineService(this ContainerBuilder builder)
        {
            return builder.RegisterType<LocalCommandLineService>()
                .As<ICommandLineService>()
                .UsingConstructor(typeof(ILogger), typeof(ICommandExecutionInterceptor), typeof(IFileSystemUtility));
        }
    }
}
