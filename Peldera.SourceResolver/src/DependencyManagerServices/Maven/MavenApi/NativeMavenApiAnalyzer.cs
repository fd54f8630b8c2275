/*
 * Turns the bundled Maven resolver's run into a MavenDependencyServiceResolutionResult for each
 * manifest. A nonzero exit code throws with the captured standard error. Otherwise the JSON output
 * file is deserialized into a MavenDependenciesTree and its hierarchical nodes are walked
 * recursively. Depending on ShouldUseNewTreeStructure, each node becomes either a V2 dependency
 * registered in a fresh DependencyResolutionService with parent links, or a V1 dependency appended
 * to a flat list with child ids on its parent. Nodes that report failures are skipped along with
 * their subtrees and mark the result partial. If no dependency resolved and a node reported an
 * inaccessible repository, a private repository exception is raised; any other failure during
 * conversion is wrapped in MavenApiException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Services;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi;

/// <summary>
/// Pipeline step that turns the native resolver's JSON output into a resolution result, marking it
/// partial when nodes failed.
/// </summary>
public sealed class NativeMavenApiAnalyzer<TContext>
   : IPipelineStep<DependencyCommandOutput<MavenResolution.NativeMavenApi>, TContext>
      where TContext : IScanContext
{
   /// <summary>
   /// Receives one result for each manifest whose output converts without throwing.
   /// </summary>
   private readonly IOutputPort<MavenDependencyServiceResolutionResult, TContext> _outputPort;
   private readonly IExtendedLogger _logger;
   /// <summary>
   /// ShouldUseNewTreeStructure is read both when the service is created and on every node in the
   /// walk, to pick the V2 or V1 path.
   /// </summary>
   private readonly IScanArguments _scanArguments;

   public NativeMavenApiAnalyzer(
      IOutputPort<MavenDependencyServiceResolutionResult, TContext> outputPort,
      IExtendedLogger logger,
      IScanArguments scanArguments)
   {
      _outputPort = outputPort;
      _logger = logger;
      _scanArguments = scanArguments;
   }

   public Task Init(
      IInputPort<DependencyCommandOutput<MavenResolution.NativeMavenApi>, TContext> inputPort)
   {
      return inputPort.SubscribeAsync(HandleInputPayload);
   }

   private Task HandleInputPayload(
      IContextualPayload<DependencyCommandOutput<MavenResolution.NativeMavenApi>, TContext> payload)
   {
      using var diagnosticsScope = payload.Context.GetCurrentDiagnosticsScope();
      return _logger.CaptureSpan(nameof(NativeMavenApiAnalyzer<TContext>), () =>
         _outputPort.SendAsync(
            payload.Process<MavenDependencyServiceResolutionResult>((value, _) =>
               ConvertNativeMavenCliOutputToResolutionResults(diagnosticsScope, value).AsOptional())));
   }

   private MavenDependencyServiceResolutionResult ConvertNativeMavenCliOutputToResolutionResults(
      IScanMetadataCollectionScope diagnosticsScope,
      DependencyCommandOutput<MavenResolution.NativeMavenApi> value)
   {
      // On a nonzero exit the output file is never read; the message uses the standard error kept
      // by the activator's CaptureError.
      if (value.ExitCode != 0)
      {
         diagnosticsScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
         _logger.Debug($"Maven dependency resolution step has failed with exit code {value.ExitCode}");
         throw new MavenApiException(
            $"Could not resolve dependencies of project at {value.ManifestFileRelativePath}: {value.Error}");
      }

      var dependencyTree = ReadResolvedDependencies(value);
      // The relative manifest path is passed so the result and the service are tagged with the
      // manifest they came from.
      var result = ConvertResolvedDependencies(diagnosticsScope, dependencyTree, value.ManifestFileRelativePath);
      _logger.Debug($"Resolved {result.GetDependencyCount()} dependencies, is partial result: {result.IsPartialResult}");
      return result;
   }

   private MavenDependencyServiceResolutionResult ConvertResolvedDependencies(
      IScanMetadataCollectionScope diagnosticsScope,
      MavenDependenciesTree dependenciesTree,
      string manifestFile)
   {
      // Wraps tree creation and the whole walk, so a null tree or a failure deep in the recursion
      // surfaces as one MavenApiException.
      try
      {
         IDependencyResolutionService dependencyResolutionService = null;
         if (_scanArguments.ShouldUseNewTreeStructure)
         {
            // A new service is made for each manifest and reset before configuring, so nothing
            // from another manifest leaks into this one.
            dependencyResolutionService = new DependencyResolutionService();
            dependencyResolutionService.ResetDependencyResolution();
            dependencyResolutionService.SetPackageManagerFile(manifestFile);
            dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Maven);
         }

         // Top-level call: no parent, so every node at this level is a direct dependency.
         var (dependencies, isPartialResult) =
            AggregateResolvedDependencies(diagnosticsScope, dependenciesTree.HierarchicalDependencies, dependencyResolutionService);

         // With the service, Dependencies is the list returned by EndDependencyResolution;
         // otherwise it is the flat V1 list that the walk filled.
         return new MavenDependencyServiceResolutionResult
         {
            DependencyResolutionService = dependencyResolutionService,
            Dependencies = dependencies.AsReadOnly(),
            IsPartialResult = isPartialResult,
            ManifestFileRelativePath = manifestFile
         };
      }
      catch (Exception ex) when (ex is not PrivateArtifactoryInaccessibleException)
      {
         // The filter lets the private repository exception through unwrapped, so callers still
         // see that specific failure and not the generic one.
         _logger.Error("Failed to resolve maven dependencies due to an unexpected error", ex);
         throw new MavenApiException(
            "Failed to resolve maven dependencies due to an unexpected error", ex);
      }
   }

   private MavenDependenciesTree ReadResolvedDependencies(
      DependencyCommandOutput<MavenResolution.NativeMavenApi> value)
   {
      MavenDependenciesTree dependencyTree;
      try
      {
         // Any failure to read or parse, such as a missing file or malformed JSON, is rethrown as
         // MavenApiException naming the file.
         var output = File.ReadAllText(value.OutputFilePath);
         _logger.Debug("Response data from maven resolver library: " + output);
         // Empty output yields null here, which later fails as an unexpected error.
         dependencyTree = JsonConvert.DeserializeObject<MavenDependenciesTree>(output);
      }
      catch (Exception ex)
      {
         throw new MavenApiException($@"Could not read the resolved dependencies from {value.OutputFilePath}: {ex}", ex);
      }

      return dependencyTree;
   }

   /// <summary>
   /// Walks the tree depth first. Only the outer call has a null parent and isDirect true; each
   /// recursion passes the shared list down and false for isDirect.
   /// </summary>
   private (List<ResolvedDependency>, bool) AggregateResolvedDependencies(
      IScanMetadataCollectionScope diagnosticsScope,
      ICollection<HierarchicalMavenDependencyNode> nodes,
      IDependencyResolutionService dependencyResolutionService,
      ResolvedDependency parent = null,
      List<ResolvedDependency> dependencies = null,
      bool isDirect = true)
   {
      // Only the top-level call allocates the list; every recursive call gets this same instance,
      // so V1 dependencies from all depths end up in one list.
      dependencies ??= new List<ResolvedDependency>();
      bool isPartialResult = false;
      // Both flags are local to this level; partial status goes up through the return value, but a
      // repository error is judged only against the result of the call that saw it. Example:
      // direct A resolves, and its child B fails with RepositoryNotAccessible. The nested call
      // skips B and sets both flags, but the shared list already holds A, so nothing is thrown and
      // the top level returns A as a partial result.
      bool repositoryErrorDetected = false;

      foreach (var node in nodes)
      {
         // Checked before the skip so failed nodes still count toward the private repository
         // check.
         repositoryErrorDetected = repositoryErrorDetected || IsRepositoryNotAvailableError(node);

         // We skip the node if it has failed to be resolved due to an error reported in the node itself
         if (node.Failures?.Count > 0)
         {
            // Each failure is logged as [reason:details], and the node's nested dependencies are
            // never visited.
            _logger.Warning(
               $"Skipping the node {node} due to errors: {string.Join(',', node.Failures.Select(f => $"[{f.Reason}:{f.Details}]"))}");
            isPartialResult = true;
            continue;
         }

         ResolvedDependency resolvedDependency;
         if (_scanArguments.ShouldUseNewTreeStructure)
         {
            // Every node gets a new Guid, so the same coordinates seen under two parents become
            // two separate entries.
            var nodeDependency = ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), node.GroupId, node.ArtifactId, node.Version, isDirect,
               node.Scope.IsDevelopmentScope());
            resolvedDependency = nodeDependency;
            dependencyResolutionService.AddDependency(nodeDependency);
         
            // Top-level nodes have a null parent, so they are only added and not linked as
            // children.
            if (parent is ResolvedDependencyV2 parentDependencyV2)
            {
               dependencyResolutionService.AddChildDependency(parentDependencyV2, nodeDependency);
            }
         }
         else
         {
            resolvedDependency = ResolvedDependencyCreatorV1.CreateMaven(node.GroupId, node.ArtifactId, node.Version, isDirect,
               node.Scope.IsDevelopmentScope());

            dependencies.Add(resolvedDependency);
            if (parent is ResolvedDependencyV1 parentResolvedDependency)
            {
               // V1 links by id only: the parent keeps the child's Id, while the child itself sits
               // in the shared flat list.
               parentResolvedDependency.AddChild(resolvedDependency.Id);
            }
         }

         // A null NestedDependencies ends the recursion; an empty collection just runs the loop
         // zero times.
         if (node.NestedDependencies != null)
         {
            // The list returned here is discarded, because the V1 list is shared and the V2
            // dependencies live in the service.
            var (_, isChildPartial) =
               AggregateResolvedDependencies(diagnosticsScope, node.NestedDependencies, dependencyResolutionService, resolvedDependency,
                  dependencies, false);
            // One partial subtree is enough to mark every ancestor level, and so the final result,
            // as partial.
            isPartialResult |= isChildPartial;
         }
      }

      // Runs at every recursion level, not only at the top. With a service present each call ends
      // the resolution, and the nested call's result is discarded.
      var resultDependencies = dependencyResolutionService?.EndDependencyResolution().GetDependencies().ToList() ?? dependencies;
      // The private repository exception is thrown only when nothing at all resolved; a partial
      // success returns normally.
      if (resultDependencies.None() && repositoryErrorDetected)
      {
         diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");
         // The exception carries Maven as the module type, with empty strings for the remaining
         // three arguments.
         throw new PrivateArtifactoryInaccessibleException("Repository is not available for any dependency", ResolvingModuleType.Maven, string.Empty,
            string.Empty, string.Empty);
      }

      return (resultDependencies, isPartialResult);
   }

   private static bool IsRepositoryNotAvailableError(MavenDependencyNode node)
   {
      // A node with null Failures counts as having no repository error.
      return node.Failures?.FirstOrDefault(f => f.Code == ResolutionFailureCode.RepositoryNotAccessible) != null;
   }
}
