using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver;

/// <summary>
/// DependencyId + Children
/// </summary>
public sealed class ResolvedDependencyV1 : ResolvedDependency
{
    /// <summary>
    /// Create new instance of ResolvedDependencyV1
    /// </summary>
    [JsonConstructor]
    public ResolvedDependencyV1(ResolvedDependencyId id, bool isDirect, bool isDevelopment, ResolvingModuleType
        resolvingModuleType,
        ResolvedDependencyAdditionalData additionalData = null) : base(id, isDirect, isDevelopment,
        resolvingModuleType, additionalData)
    {
    }

    /// <summary>
    /// Create new instance of ResolvedDependencyV1
    /// </summary>
    public ResolvedDependencyV1(string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType
            resolvingModuleType,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ResolvedDependencyId> children = null) : this(new ResolvedDependencyId(name, version), isDirect,
        isDevelopment, resolvingModuleType, additionalData)
    {
        // A null children argument leaves the default empty list in place.
        if (children != null)
        {
            Children.AddRange(children);
        }
    }

    /// <summary>
    /// Create new instance of ResolvedDependencyV1
    /// </summary>
    public ResolvedDependencyV1(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType
        resolvingModuleType,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ResolvedDependencyId> children = null) : this(new ResolvedDependencyId(nodeId, name, version),
        isDirect, isDevelopment, resolvingModuleType, additionalData)
    {
        // A null children argument leaves the default empty list in place.
        if (children != null)
        {
            Children.AddRange(children);
        }
    }

    /// <summary>
    /// List of children dependencies
    /// </summary>
    public List<ResolvedDependencyId> Children { get; set; } = new();

    /// <summary>
    /// Add child resolved dependency
    /// </summary>
    /// <param name="resolvedDependencyId">child registry dependency</param>
    public void AddChild(ResolvedDependencyId resolvedDependencyId)
    {
        // Linear Contains keeps AddChild from adding a repeat, but the constructors and the public
        // setter can still bring duplicates in.
        if (!Children.Contains(resolvedDependencyId))
        {
            Children.Add(resolvedDependencyId);
        }
    }

    /// <summary>
    /// Compare ResolvedDependencyV1 instance, compare Id and Children 
    /// </summary>
    public override bool Equals(object obj)
    {
        // Subclasses cannot exist since the class is sealed, so this type test is exact.
        if (obj is not ResolvedDependencyV1 other)
        {
            return false;
        }

        // Children compare as a set of equal size, so order does not matter, but duplicates can
        // make lists with different contents compare equal, for example [a, a, b] against [a, b,
        // b].
        return Id.Equals(other.Id) &&
               Children.Count == other.Children.Count &&
               Children.TrueForAll(c => other.Children.Contains(c));
    }

    /// <summary>
    /// Returns the hash code of the current ResolvedDependencyV1 obj
    /// </summary>
    public override int GetHashCode()
    {
        // Only the child count joins the hash, not the child values, so it stays consistent with
        // the order-insensitive Equals above; mutating Children or Id after insertion into a hash
        // set or dictionary changes the hash.
        return Id.GetHashCode() ^ Children.Count;
    }

    /// <summary>
    /// Returns the string of the Id of the ResolvedDependencyV1 
    /// </summary>
    public override string ToString()
    {
        // Children are left out, so two unequal instances can print the same text.
        return Id.ToString();
    }
}
