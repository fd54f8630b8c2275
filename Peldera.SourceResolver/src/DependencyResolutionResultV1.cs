/*
 * Holds dependency results in the flat format without DependenciesPath. Instances are built either
 * through Newtonsoft's JsonConstructor or from a JObject by the polymorphic converter. The JObject
 * constructor looks up the base properties and Dependencies case-insensitively and assigns only
 * the ones present, so missing keys keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Peldera.SourceResolver
{
    public sealed class DependencyResolutionResultV1 : DependencyResolutionResult
    {
        [JsonConstructor]
        public DependencyResolutionResultV1(IEnumerable<ResolvedDependencyV1> resolvedDependencies = null)
        {
            // Null input keeps the initializer's empty list; the get-only property can still be
            // assigned here because this is a constructor.
            this.Dependencies = resolvedDependencies?.ToList() ?? this.Dependencies;
        }

        public List<ResolvedDependencyV1> Dependencies { get; } = new List<ResolvedDependencyV1>();

        public DependencyResolutionResultV1(JObject jObject)
        {
            Ensure.NotNull(nameof(jObject), jObject);

            if (jObject.GetValue(nameof(PackageManagerFile), StringComparison.OrdinalIgnoreCase) is { } packageManagerFile)
            {
                PackageManagerFile = packageManagerFile.ToObject<string>();
            }

            if (jObject.GetValue(nameof(ResolvingModuleType), StringComparison.OrdinalIgnoreCase) is { } resolvingModuleType)
            {
                ResolvingModuleType = resolvingModuleType.ToObject<ResolvingModuleType>();
            }

            if (jObject.GetValue(nameof(Dependencies), StringComparison.OrdinalIgnoreCase) is { } dependencies)
            {
                // Replaces the initializer's list wholesale, so a JSON null here leaves
                // Dependencies null rather than empty.
                Dependencies = dependencies.ToObject<List<ResolvedDependencyV1>>();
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
