/*
 * Holds the collaborators for pip resolution and builds a fresh PipService on each call. Each
 * service therefore has its own virtual-environment fields and its own Dispose, while every
 * service receives the same provider, command-line service and scan-argument instances.
 */
using Peldera.CommandLineExecution.Abstractions;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Python (Pip) Services Class Factory
    /// </summary>
    public sealed class PipServiceFactory : IPipServiceFactory
    {
        private readonly IPipServiceCommandsProvider _commandsProvider;
        private readonly ICommandLineService _commandLineService;
        private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
        private readonly IScanArguments _scanArguments;
        private readonly IPipProxyBuilder _proxyBuilder;

        public PipServiceFactory(IPipServiceCommandsProvider commandsProvider,
            ICommandLineService commandLineService,
            IPipExtraArgumentsProvider pipExtraArgumentsProvider,
            IScanArguments scanArguments,
            IPipProxyBuilder proxyBuilder)
        {
            _commandsProvider = commandsProvider;
            _commandLineService = commandLineService;
            _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
            _scanArguments = scanArguments;
            _proxyBuilder = proxyBuilder;
        }

        /// <summary>
        /// Returns a new instance on every call; each one must be disposed to remove the
        /// environment it created.
        /// </summary>
        public IPipService Create() => new PipService(_commandsProvider, _commandLineService, _pipExtraArgumentsProvider, _scanArguments, _proxyBuilder);
    }
}
