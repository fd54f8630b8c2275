/*
 * Stateful collector for one package manager file: it records resolved dependencies and
 * parent-child links plus a status, module type and message, and checks for an equivalent
 * dependency already added; one of the two End methods then produces the result, in the current or
 * old tree shape.
 */
using System;

namespace Peldera.SourceResolver
{
    public interface IDependencyResolutionService
    {
        void ResetDependencyResolution();
        Guid AddDependency(ResolvedDependencyV2 dependency);
        void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency);
        bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency);
        DependencyResolverStatus GetDependencyResolverStatus();
        void SetPackageManagerFile(string packageManagerFile);
        void SetResolvingModuleType(ResolvingModuleType resolvingModuleType);
        void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus);
        void SetMessage(string message);
        DependencyResolutionResult EndDependencyResolution();
        DependencyResolutionResult EndDependencyResolutionOldTree();
        /// <summary>
        /// The predicate takes ResolvedDependency rather than the ResolvedDependencyV2 type the add
        /// methods use.
        /// </summary>
        void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency);
    }
}
