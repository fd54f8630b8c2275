using Peldera.SourceResolver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public sealed class ResolvedDependencyV1 : ResolvedDependency
{
    /// <summary>
    /// Gets dependencies' dependencies.
    /// </summary>
    public List<ResolvedDependencyId> Children { get; set; } = new List<ResolvedDependencyId>();

    /// <param name="id">The resolved dependency's unique identifier {name, version, type}.</param>
    /// <param name="isDirect">Indicates whether the dependency is direct one.</param>
    /// <param name="isDevelopment">Indicates whether the dependency is part of the development flow.</param>
    /// <param name="resolvingModuleType">The module type resolves the dependency.</param>
    /// <param name="isPluginDependency">Indicates whether the dependency is a sbt plugin</param>
    /// <param name="isTestDependency">Indicates whether the dependency is part of the test flow.</param>
    /// <param name="additionalData">Additional data from the manifest file</param>
    /// <param name="targetFrameworks">The dependency's targeted framework versions</param>
    [JsonConstructor]
    public ResolvedDependencyV1(
        ResolvedDependencyId id,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        bool isPluginDependency,
        bool isTestDependency,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<string> targetFrameworks = null) : base(id, isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks)
    { }

    /// <param name="name">The resolved dependency's name.</param>
    /// <param name="version">The resolved dependency's version.</param>
    /// <param name="isDirect">Indicates whether the dependency is direct one.</param>
    /// <param name="isDevelopment">Indicates whether the dependency is part of the development flow.</param>
    /// <param name="resolvingModuleType">The module type resolves the dependency.</param>
    /// <param name="isPluginDependency">Indicates whether the dependency is a sbt plugin</param>
    /// <param name="isTestDependency">Indicates whether the dependency is part of the test flow.</param>
    /// <param name="additionalData">Additional data from the manifest file</param>
    /// <param name="children">The dependency's dependencies</param>
    /// <param name="targetFrameworks">The dependency's targeted framework versions</param>
    public ResolvedDependencyV1(
        string name,
        string version,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        bool isPluginDependency,
        bool isTestDependency,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ResolvedDependencyId> children = null,
        IEnumerable<string> targetFrameworks = null) : this(new ResolvedDependencyId(name, version), isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks)
    {
        // A null children argument leaves Children as the empty list built by the initializer.
        if (children != null)
        {
            Children.AddRange(children);
        }
    }


    /// <param name="name">The resolved dependency's name.</param>
    /// <param name="version">The resolved dependency's version.</param>
    /// <param name="isDirect">Indicates whether the dependency is direct one.</param>
    /// <param name="isDevelopment">Indicates whether the dependency is part of the development flow.</param>
    /// <param name="resolvingModuleType">The module type resolves the dependency.</param>
    /// <param name="additionalData">Additional data from the manifest file</param>
    /// <param name="children">The dependency's dependencies</param>
    /// <param name="targetFrameworks">The dependency's targeted framework versions</param>
    public ResolvedDependencyV1(
        Guid nodeId,
        string name,
        string version,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ResolvedDependencyId> children = null,
        IEnumerable<string> targetFrameworks = null) : this(new ResolvedDependencyId(nodeId, name, version), isDirect, isDevelopment, resolvingModuleType, false, false, additionalData, targetFrameworks)
    {
        // This constructor always passes false for the plugin and test flags.
        if (children != null)
        {
            Children.AddRange(children);
        }
    }

    /// <summary>
    /// Adds a child to the dependency.
    /// </summary>
    public void AddChild(ResolvedDependencyId resolvedDependencyId)
    {
        // Skipping ids already present keeps the child list free of duplicates, so adding the same
        // child twice leaves Count unchanged.
        if (!Children.Contains(resolvedDependencyId))
        {
            Children.Add(resolvedDependencyId);
        }
    }

    /// <summary>
    /// Equality ignores the order of Children and TargetFrameworks. It compares Id, then the sizes,
    /// then membership.
    /// </summary>
    public override bool Equals(object obj)
    {
        ResolvedDependencyV1 other = obj as ResolvedDependencyV1;
        if (other == null)
        {
            return false;
        }

        // The Count checks stop a shorter list that is a subset of the other from comparing equal.
        return Id.Equals(other.Id) &&
               Children.Count == other.Children.Count &&
               Children.TrueForAll(c => other.Children.Contains(c)) &&
               TargetFrameworks.Count == other.TargetFrameworks.Count &&
               TargetFrameworks.SetEquals(other.TargetFrameworks);
    }

    /// <summary>
    /// The hash uses only Id and the child count, both of which Equals also compares, so equal
    /// objects always get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        return Id.GetHashCode() ^
            Children.Count;
    }

    public override string ToString()
    {
        return Id.ToString();
    }
}
