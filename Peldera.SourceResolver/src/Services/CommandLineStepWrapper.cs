/*
 * Runs dependency commands as a pipeline step. Init subscribes to an input port, and each payload
 * of command arguments that arrives is executed through the command-line service inside an APM
 * span. The result is then sent to the output port. Init must be called before any payload is
 * handled. The captured output, error and exit code are sent together with the manifest path and
 * output file name taken from the arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Services
{
    /// <summary>
    /// Pipeline step that runs each incoming command and forwards its result to the output port.
    /// </summary>
    public sealed class CommandLineStepWrapper<TServiceMarker, TContext> : ICommandLineStep<TServiceMarker, TContext>
        where TContext : IScanContext
    {
        private readonly ICommandLineService _cliService;
        private readonly IOutputPort<DependencyCommandOutput<TServiceMarker>, TContext> _outputPort;
        private readonly IExtendedLogger _logger;

        public CommandLineStepWrapper(ICommandLineService cliService,
            IOutputPort<DependencyCommandOutput<TServiceMarker>, TContext> outputPort, IExtendedLogger logger)
        {
            _cliService = cliService;
            _outputPort = outputPort;
            _logger = logger;
        }

        /// <summary>
        /// Nothing is processed until this subscription exists, and the wrapper keeps no reference
        /// to the input port afterwards.
        /// </summary>
        public Task Init(IInputPort<DependencyCommandArguments<TServiceMarker>, TContext> inputPort) =>
            inputPort.SubscribeAsync(HandleInputPayload);

        /// <summary>
        /// Each payload is handled inside an APM span named after this class.
        /// </summary>
        private Task HandleInputPayload(IContextualPayload<DependencyCommandArguments<TServiceMarker>, TContext> payload) =>
            _logger.CaptureSpan(nameof(CommandLineStepWrapper<TServiceMarker, TContext>), () =>
            {
                // The payload's processor applies InvokeCliService to the arguments, ignores the
                // lambda's second parameter, and wraps the result as an optional value before it
                // is sent.
                return _outputPort.SendAsync(payload.Process(new
                    ContextualPayloadProcessor<DependencyCommandArguments<TServiceMarker>, TContext,
                        DependencyCommandOutput<TServiceMarker>>((args, _) => OptionalValue.AsOptional(InvokeCliService(args)))));
            }, "CustomSpan");
        
        /// <summary>
        /// The process result is copied as is; a non-zero exit code is not turned into an exception
        /// here.
        /// </summary>
        private DependencyCommandOutput<TServiceMarker> InvokeCliService(
            DependencyCommandArguments<TServiceMarker> args)
        {
            (string command, string arguments, bool captureOutput, bool captureError, 
                        IDictionary<string, string> environmentVariable, string outputFileName, string manifestFileRelativePath) = args;
            // ExecuteCommand returns its ProcessOutput directly, so the command finishes inside
            // the span before the result is built.
            ProcessOutput cliOutput = _cliService.ExecuteCommand(command, arguments,
                new ProcessCapture(captureOutput, captureError), environmentVariable);
            // The output file name is stored unchanged as OutputFilePath.
            return new()
            {
                Error = cliOutput.Error, Output = cliOutput.Output, ExitCode = cliOutput.ExitCode,
                ManifestFileRelativePath = manifestFileRelativePath,
                OutputFilePath = outputFileName
            };
        }
    }
}
