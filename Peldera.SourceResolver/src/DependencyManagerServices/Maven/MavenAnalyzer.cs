/*
 * Pipeline step that turns the output of a Maven dependency:tree run into a
 * MavenDependencyServiceResolutionResult for the output port. Init subscribes the handler to the
 * input port, and each payload is converted inside a logging span and a diagnostics scope before
 * the result is sent on. A non-zero exit code becomes a thrown exception. Otherwise the text tree
 * file is parsed into rows and resolved, depending on the scan arguments, either into a dependency
 * resolution service or into a flat list.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Services;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven;

public sealed class MavenAnalyzer<TContext> : IPipelineStep<DependencyCommandOutput<MavenResolution.MavenCli>, TContext>
   where TContext : IScanContext
{
   private readonly IOutputPort<MavenDependencyServiceResolutionResult, TContext> _outputPort;
   private readonly IExtendedLogger _logger;
   private readonly IScanArguments _scanArguments;

   public MavenAnalyzer(IOutputPort<MavenDependencyServiceResolutionResult, TContext> outputPort, IExtendedLogger logger, IScanArguments scanArguments)
   {
      _outputPort = outputPort;
      _logger = logger;
      _scanArguments = scanArguments;
   }

   public Task Init(IInputPort<DependencyCommandOutput<MavenResolution.MavenCli>, TContext> inputPort)
   {
      return inputPort.SubscribeAsync(HandleInputPayload);
   }

   private Task HandleInputPayload(IContextualPayload<DependencyCommandOutput<MavenResolution.MavenCli>, TContext> payload)
   {
      using var diagnosticsScope = payload.Context.GetCurrentDiagnosticsScope();
      return _logger.CaptureSpan(nameof(MavenAnalyzer<TContext>), () =>
         _outputPort.SendAsync(
            payload.Process<MavenDependencyServiceResolutionResult>((value, _) => ConvertMavenCliOutputToResolutionResults(value, diagnosticsScope).AsOptional())));
   }

   private MavenDependencyServiceResolutionResult ConvertMavenCliOutputToResolutionResults(
      DependencyCommandOutput<MavenResolution.MavenCli> value,
      IScanMetadataCollectionScope diagnosticsScope)
   {
      // A failed mvn run is not parsed: its process output and error are turned into an exception,
      // which names the unreachable repositories when they can be matched.
      if (value.ExitCode != 0)
      {
         _logger.Debug($"Maven dependency resolution step has failed with exit code {value.ExitCode}");
         throw MavenResolution.ParseDependencyTreeCommandError(value.Output, value.Error, diagnosticsScope);
      }

      // The tree is read from the file path carried on the command output, not from the process's
      // standard output.
      var output = File.ReadAllText(value.OutputFilePath);
      _logger.Debug($"Dependency tree: {output}");
      var rows = MavenTextTreeRow.Parse(output);
      
      IReadOnlyCollection<ResolvedDependency> resolutions = null;
      IDependencyResolutionService dependencyResolutionService = null;
      // Only one of the two variables gets set. The new path creates a fresh service, resets it,
      // and gives it the manifest path and the Maven module type before the V2 resolver walks the
      // rows. The old path returns a collection instead.
      if (_scanArguments.ShouldUseNewTreeStructure)
      {
         dependencyResolutionService = new DependencyResolutionService();
         dependencyResolutionService.ResetDependencyResolution();
         dependencyResolutionService.SetPackageManagerFile(value.ManifestFileRelativePath);
         dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Maven);
         TextTreeDependencyResolverV2<MavenTextTreeRow>.ResolveTreeDependencies(rows, dependencyResolutionService);
      }
      else
      {
         resolutions = TextTreeDependencyResolver<MavenTextTreeRow>.ResolveTreeDependencies(rows);
      }
                
      var result =
         new MavenDependencyServiceResolutionResult
         {
            DependencyResolutionService = dependencyResolutionService,
            Dependencies = resolutions ?? new List<ResolvedDependency>(),
            ManifestFileRelativePath = value.ManifestFileRelativePath
         };
      _logger.Debug($"Resolved {result.GetDependencyCount()} dependencies");
      return result;
   }
}
