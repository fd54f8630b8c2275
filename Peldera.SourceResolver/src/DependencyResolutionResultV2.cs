/*
 * Holds dependency results in the tree format: a flat Dependencies list plus DependenciesPath, a
 * GUID-keyed tree of DependencyPath nodes. The JObject constructor mirrors V1's, reading each
 * property case-insensitively and assigning only the ones present, so missing keys keep the empty
 * collections from the initializers. The converter picks this type only when DependenciesPath is
 * present in the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Peldera.SourceResolver
{
    public class DependencyResolutionResultV2 : DependencyResolutionResult
    {
        [JsonConstructor]
        public DependencyResolutionResultV2(
            IEnumerable<ResolvedDependencyV2> resolvedDependencies = null,
            Dictionary<System.Guid, DependencyPath> dependenciesPath = null)
        {
            // Null arguments keep the empty collections from the initializers; Dependencies is
            // copied into a new list, while the DependenciesPath dictionary is stored as passed.
            this.Dependencies = resolvedDependencies?.ToList() ?? this.Dependencies;
            this.DependenciesPath = dependenciesPath ?? DependenciesPath;
        }

        public List<ResolvedDependencyV2> Dependencies { get; } = new List<ResolvedDependencyV2>();

        public Dictionary<System.Guid, DependencyPath> DependenciesPath { get; } =
            new Dictionary<System.Guid, DependencyPath>();

        public DependencyResolutionResultV2(JObject jObject)
        {
            Ensure.NotNull(nameof(jObject), jObject);

            if (jObject.GetValue(nameof(PackageManagerFile), StringComparison.OrdinalIgnoreCase)
                is { } packageManagerFile)
            {
                PackageManagerFile = packageManagerFile.ToObject<string>();
            }

            if (jObject.GetValue(nameof(ResolvingModuleType), StringComparison.OrdinalIgnoreCase) is { } resolvingModuleType)
            {
                ResolvingModuleType = resolvingModuleType.ToObject<ResolvingModuleType>();
            }

            if (jObject.GetValue(nameof(Dependencies), StringComparison.OrdinalIgnoreCase) is { } dependencies)
            {
                // A JSON null replaces the empty list with null.
                Dependencies = dependencies.ToObject<List<ResolvedDependencyV2>>();
            }

            if (jObject.GetValue(nameof(DependenciesPath), StringComparison.OrdinalIgnoreCase) is { } dependenciesPath)
            {
                // Nested values go through DependencyPathObjectConverter, so keys at every level
                // must be GUID strings.
                DependenciesPath = dependenciesPath.ToObject<Dictionary<System.Guid, DependencyPath>>();
            }

            if (jObject.GetValue(nameof(DependencyResolverStatus), StringComparison.OrdinalIgnoreCase) is { } resolverStatus)
            {
                DependencyResolverStatus = resolverStatus.ToObject<DependencyResolverStatus>();
            }

            if (jObject.GetValue(nameof(Message), StringComparison.OrdinalIgnoreCase) is { } messageResult)
            {
                Message = messageResult.ToObject<string>();
            }
        }
    }
}
