/*
 * Compares ResolvedDependencyV2 values while ignoring the node id. It checks name, version, flags,
 * module type and additional data, and it compares children and target frameworks as unordered
 * sets. Its hash code is the content key that DependencyResolutionService uses to merge
 * duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class ResolvedDependencyComparerWithoutNodeId : IEqualityComparer<ResolvedDependencyV2>
    {
        public bool Equals(ResolvedDependencyV2 first, ResolvedDependencyV2 second)
        {
            // Returns false whenever either side is null, even when both are.
            if (first == null || second == null)
                return false;

            // A null child list on either side also makes the two unequal.
            if (first.Children == null || second.Children == null)
                return false;

            // Except uses set semantics, so order and duplicates do not matter: [a,a,b] equals
            // [b,a].
            var firstOnlyChildren = first.Children.Except(second.Children);
            var secondOnlyChildren = second.Children.Except(first.Children);

            // Null target frameworks are replaced with an empty set on the arguments themselves
            // before comparing.
            first.TargetFrameworks ??= new HashSet<string>();
            second.TargetFrameworks ??= new HashSet<string>();

            return first.IsDirect == second.IsDirect
                   && first.Id.Name.Equals(second.Id.Name)
                   && first.Id.Version.Equals(second.Id.Version)
                   && first.IsDevelopment == second.IsDevelopment
                   && first.IsPluginDependency == second.IsPluginDependency
                   && first.IsTestDependency == second.IsTestDependency
                   && first.ResolvingModuleType == second.ResolvingModuleType
                   && first.AdditionalData.Equals(second.AdditionalData)
                   && !firstOnlyChildren.Any()
                   && !secondOnlyChildren.Any()
                   && first.TargetFrameworks.SetEquals(second.TargetFrameworks);
        }

        public int GetHashCode(ResolvedDependencyV2 item)
        {
            Ensure.NotNull(nameof(item), item);
            var keyHashCode = new System.HashCode();
            keyHashCode.Add(item.Id.Name);
            keyHashCode.Add(item.Id.Version);
            keyHashCode.Add(item.IsDirect);
            keyHashCode.Add(item.IsDevelopment);
            keyHashCode.Add(item.IsPluginDependency);
            keyHashCode.Add(item.IsTestDependency);
            keyHashCode.Add(item.ResolvingModuleType);
            keyHashCode.Add(item.AdditionalData);

            // Target frameworks and children are hashed as sets, ignoring order and duplicates,
            // to match Equals.
            var targetFrameworksHash = 0;
            // XOR is order-independent, and Distinct stops equal entries from cancelling out
            // (x^x=0). Example: {net6.0, net6.0, net8.0} hashes the same as {net8.0, net6.0}.
            foreach (var targetFrameworkHash in item.TargetFrameworks.EmptyIfNull().Select(t => t?.GetHashCode() ?? 0).Distinct())
            {
                targetFrameworksHash ^= targetFrameworkHash;
            }
            keyHashCode.Add(targetFrameworksHash);

            var childrenHash = 0;
            // Each child contributes only its name and version, matching the fields that
            // CloneDependency keeps.
            foreach (var childHash in item.Children.EmptyIfNull().Select(child => System.HashCode.Combine(child.Name, child.Version)).Distinct())
            {
                childrenHash ^= childHash;
            }
            keyHashCode.Add(childrenHash);

            return keyHashCode.ToHashCode();
        }
    }
}
