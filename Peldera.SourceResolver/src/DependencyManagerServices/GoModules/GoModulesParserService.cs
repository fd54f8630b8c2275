/*
 * Parses the text of `go mod graph`, where each line is "parent child", into dependency nodes and
 * parent-child links in the resolution service. Nodes are keyed by "name@version" once any
 * "+incompatible" marker is removed. A parent without "@" is the main module. Its edges mark the
 * child as direct and create neither a node for the main module nor a link to it. ParseGraph first
 * builds both dictionaries from all lines, then adds each node and its child objects to the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Services;
using Microsoft.Extensions.Logging;

namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public sealed class GoModulesParserService : IGoModulesParserService
    {
        private readonly IExtendedLogger _logger;

        public GoModulesParserService(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph)
        {
            // Both dictionaries use the same cleaned key. The second one holds the child objects
            // that match each node's Children ids.
            var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();
            var resolvedDependenciesChildren = new Dictionary<string, List<ResolvedDependencyV2>>();
            var graphLines = GetGraphLines(graph);

            ConvertGraphToResolveDependencies(graphLines, resolvedDependencies, resolvedDependenciesChildren);

            foreach (var (key, resolvedDependency) in resolvedDependencies)
            {
                dependencyResolutionService.AddDependency(resolvedDependency);

                if (!resolvedDependenciesChildren.TryGetValue(key, out var dependencyChildren))
                {
                    continue;
                }

                foreach (var child in dependencyChildren)
                {
                    dependencyResolutionService.AddChildDependency(resolvedDependency,
                        child);
                }
            }
        }

        private void ConvertGraphToResolveDependencies(IEnumerable<string> graphLines, 
            Dictionary<string, ResolvedDependencyV2> resolvedDependencies,
            Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
        {
            foreach (var graphLine in graphLines)
            {
                // Lines are split on spaces with empty parts dropped. A line with fewer than two
                // parts is logged and skipped.
                var splitList = graphLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);;
                if (splitList.Length < 2)
                {
                    _logger.LogError("Failed to parse Go Modules graph line");
                    continue;
                }

                var isDirect = !splitList[0].Contains("@");
                // Both keys are cleaned alike, so a module seen as a child and as a parent is one node.
                var parentKey = CleanChildKey(GetElementAtOrDefault(splitList, 0));
                var childKey = GetElementAtOrDefault(splitList, 1);
                childKey = CleanChildKey(childKey);

                resolvedDependencies.TryGetValue(parentKey, out var parent);
                resolvedDependencies.TryGetValue(childKey, out var child);

                if (child == null)
                {
                    // A new node takes its directness from the first line that mentions it.
                    child = CreateResolvedDependencyV2(childKey, isDirect);
                }

                // Directness only ever grows. A module first seen as transitive and later listed
                // under the main module becomes direct.
                child.IsDirect |= isDirect;
                
                if (!isDirect)
                {
                    if (parent == null)
                    {
                        parent = CreateResolvedDependencyV2(parentKey, false);
                    }

                    // A link is added to the parent's Children ids and to the list of child
                    // objects only when Contains finds no matching id, so the two stay in step.
                    var childId = new ChildDependencyId(child.Id.Name, child.Id.Version);
                    if (!parent.Children.Contains(childId))
                    {
                        parent.Children.Add(childId);
                        
                        // A list that already exists is changed in place, and the TryAdd below
                        // then leaves it unchanged. A new list is stored by that TryAdd.
                        if (!resolvedDependenciesChildren.TryGetValue(parentKey, out var parentChildren))
                        {
                            parentChildren = new List<ResolvedDependencyV2>();
                        }

                        parentChildren.Add(child);
                        resolvedDependenciesChildren.TryAdd(parentKey, parentChildren);
                    }
                    
                    // TryAdd keeps existing entries, which is enough because those are the same
                    // objects that were just changed. New nodes also get an empty children list
                    // here.
                    UpdateValues(parentKey, parent, resolvedDependencies, resolvedDependenciesChildren);
                }
                
                UpdateValues(childKey, child, resolvedDependencies, resolvedDependenciesChildren);
            }
        }

        private static string CleanChildKey(string key)
        {
            return key.Replace(IncompatibleString, EmptyString).Trim();
        }

        private const string IncompatibleString = "+incompatible";
        private const string EmptyString = "";
        
        private static void UpdateValues(string key, 
            ResolvedDependencyV2 value, 
            Dictionary<string, ResolvedDependencyV2> resolvedDependencies,
            Dictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
        {
            resolvedDependencies.TryAdd(key, value);
            resolvedDependenciesChildren.TryAdd(key, new List<ResolvedDependencyV2>());
        }

        private static IEnumerable<string> GetGraphLines(string graph)
        {
            // All three separators are used, so both CRLF and LF input split correctly, and blank
            // lines are dropped.
            return graph.Split(new []{"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
        }

        private static ResolvedDependencyV2 CreateResolvedDependencyV2(string dependencyKey, bool isDirect)
        {
            var dependencyKeySplit = dependencyKey.Split("@", StringSplitOptions.RemoveEmptyEntries);
            var name = GetElementAtOrDefault(dependencyKeySplit, 0);
            var version = GetElementAtOrDefault(dependencyKeySplit, 1);
            
            return new ResolvedDependencyV2(
                Guid.NewGuid(),
                name,
                version,
                isDirect,
                false,
                ResolvingModuleType.GoModules,
                false,
                false);
        }

        private static string GetElementAtOrDefault(IEnumerable<string> array, int index)
        {
            // An index out of range gives an empty string. Any other element is returned trimmed.
            var element = array.ElementAtOrDefault(index);
            if (element == null)
            {
                return string.Empty;
            }

            return element.Trim();
        }
    }
}
