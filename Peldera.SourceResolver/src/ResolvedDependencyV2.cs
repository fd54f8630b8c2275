/*
 * Extends the base dependency with a list of child ids and replaces id-only equality with a
 * broader comparison. One constructor takes a ready id and is the one marked for JSON; the other
 * builds the id from a node Guid, name and version and then copies in optional children. Children
 * are excluded from JSON, so a deserialized instance starts with an empty list.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class ResolvedDependencyV2 : ResolvedDependency
    {
        [JsonIgnore]
        public List<ChildDependencyId> Children { get; set; } = new List<ChildDependencyId>();

        /// <summary>
        /// This constructor will be used by Json Deserializer.
        /// </summary>
        [JsonConstructor]
        public ResolvedDependencyV2(ResolvedDependencyId id, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType,
            bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<string> targetFrameworks = null)
          : base(id, isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks)
        {
        }

        public ResolvedDependencyV2(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType,
            bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<ChildDependencyId> children = null, IEnumerable<string> targetFrameworks = null)
          : this(new ResolvedDependencyId(nodeId, name, version), isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks)
        {
            // Null leaves the list empty; given children are appended in order, repeats included.
            if (children != null)
                Children.AddRange(children);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ResolvedDependencyV2 other))
            {
                return false;
            }

            // Except yields distinct elements by the element type's equality, so children compare
            // as sets: order and repeats are ignored, and a, b, b matches b, a.
            var childrenNotInOther = Children.Except(other.Children);
            var otherChildrenNotInCurrent = other.Children.Except(Children);

            // TargetFrameworks has a public setter and may be null; Equals writes an empty set
            // back into both objects so SetEquals has sets to compare.
            TargetFrameworks ??= new HashSet<string>();
            other.TargetFrameworks ??= new HashSet<string>();

            // Compares id, both flags, data, module type, children and frameworks;
            // IsPluginDependency and IsTestDependency are not part of the comparison.
            return Id.Equals(other.Id) && IsDirect == other.IsDirect && IsDevelopment == other.IsDevelopment && AdditionalData.Equals(other.AdditionalData) &&
                ResolvingModuleType == other.ResolvingModuleType && !childrenNotInOther.Any() && !otherChildrenNotInCurrent.Any() && TargetFrameworks.SetEquals(other.TargetFrameworks);
        }

        /// <summary>
        /// Hashes a subset of what Equals compares, leaving out children and frameworks, so equal
        /// objects still get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Id, IsDirect, IsDevelopment, ResolvingModuleType, AdditionalData);

        public override string ToString() => Id.ToString();
    }
}
