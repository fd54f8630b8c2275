/*
 * Turns each Maven resolution payload into a ResolutionResults and forwards it to the output port.
 * Init subscribes HandleInputPayload to the input port, and each payload is converted inside a
 * logging span. The conversion builds a V1 or V2 result depending on the scan arguments. It starts
 * the result as FailedToResolve and overwrites that status only on the error path or the success
 * path.
 */
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using MoreLinq;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public sealed class MavenResolutionResultsConvertor<TContext> : IPipelineStep<DependencyManagerServices.Maven.MavenDependencyServiceResolutionResult, TContext> where TContext : IScanContext
    {
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IExtendedLogger _logger;

        private readonly IScanArguments _scanArguments;

        public MavenResolutionResultsConvertor(IOutputPort<ResolutionResults, TContext> outputPort, IExtendedLogger logger, IScanArguments scanArguments)
        {
            _outputPort = outputPort;
            _logger = logger;
            _scanArguments = scanArguments;
        }

        public Task Init(IInputPort<DependencyManagerServices.Maven.MavenDependencyServiceResolutionResult, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<DependencyManagerServices.Maven.MavenDependencyServiceResolutionResult, TContext> payload)
        {
            return _logger.CaptureSpan(nameof(MavenResolutionResultsConvertor<TContext>), () =>
            {
                return _outputPort.SendAsync(payload.Process<ResolutionResults>((results, context) =>
                {
                    return ConvertMavenResultsToDependencyResolutionResult(payload, results, context).AsOptional();
                }, ProcessOptions.WithFaulty));
            });
        }

        private ResolutionResults ConvertMavenResultsToDependencyResolutionResult(IContextualPayload<DependencyManagerServices.Maven.MavenDependencyServiceResolutionResult, TContext> payload, DependencyManagerServices.Maven.MavenDependencyServiceResolutionResult results, TContext context)
        {
            // ShouldUseNewTreeStructure picks the result shape; the V1 and V2 branches below rely
            // on this runtime type to decide how dependencies are filled.
            DependencyResolutionResult resolutionResult = _scanArguments.ShouldUseNewTreeStructure
                ? new DependencyResolutionResultV2()
                : (DependencyResolutionResult)new DependencyResolutionResultV1();

            // When results is null, the manifest path comes from the context entry under
            // MavenResolution.ManifestFileContextKey instead.
            resolutionResult.PackageManagerFile = results?.ManifestFileRelativePath
                ?? context.GetManifestFile(DependencyManagerServices.Maven.MavenResolution.ManifestFileContextKey);
            resolutionResult.ResolvingModuleType = ResolvingModuleType.Maven;
            // Starts as a failure so the status stays failed unless the success branch below
            // replaces it.
            resolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;

            // Returns whether the payload carried an error; if so, the callback writes status and
            // message into resolutionResult and the success branch is skipped.
            var handled = payload.HandleError(
                (e, _)
                    =>
                {
                    HandleError(resolutionResult, e);
                });

            if (!handled)
            {
                var (dependencies, isPartialResult) = results;

                if (resolutionResult is DependencyResolutionResultV2 v2)
                {
                    // For the new tree structure, the result is the object that the resolution
                    // service assembles, not the one created above.
                    resolutionResult = results.DependencyResolutionService.EndDependencyResolution();
                }
                else
                {
                    var v1 = (DependencyResolutionResultV1)resolutionResult;
                    // MoreLinq ExceptBy keeps each Id once and drops Ids already in the list, so
                    // incoming ids A, B, A add only A and B, each cast to ResolvedDependencyV1.
                    v1.Dependencies.AddRange(dependencies.ExceptBy(v1.Dependencies, rd => rd.Id).Select(o => (ResolvedDependencyV1)o));

                    resolutionResult = v1;
                }

                // A partial run still counts as success, with warnings, since it got this far
                // without an error.
                resolutionResult.DependencyResolverStatus = isPartialResult
                    ? DependencyResolverStatus.PartialResults
                    : DependencyResolverStatus.FullResults;
            }

            return new ResolutionResults(resolutionResult);
        }

        /// <summary>
        /// A wrapped PackageManagerException keeps its own status and message; any other error is
        /// logged here and reported as FailedToResolve.
        /// </summary>
        private void HandleError(DependencyResolutionResult resolutionResult, ScanPipelineException e)
        {
            if (e.InnerException is PackageManagerException exception)
            {
                exception.Log(_logger);
                resolutionResult.DependencyResolverStatus = exception.Status;
                resolutionResult.Message = "Maven package manager failed - " + exception.Message;
            }
            else
            {
                _logger.Error("MavenResolutionResultsConvertor failed.", e);
                resolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                resolutionResult.Message = "MavenResolutionResultsConvertor failed - " + e.Message;
            }
        }
    }
}
