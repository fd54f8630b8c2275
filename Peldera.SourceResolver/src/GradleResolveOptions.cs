/*
 * Holds the Gradle settings for one resolve: whether to use the wrapper, which extra modules to
 * resolve, and IgnoreFailedPackages, which is always true.
 */
namespace Peldera.SourceResolver
{
    using System.Collections.Generic;
    using System.Linq;
    using Peldera.SourceResolver.Model.Internal;

    public sealed class GradleResolveOptions : ResolveOptions
    {
        public bool UseGradleWrapper { get; }

        public List<string> Modules { get; }

        public bool IgnoreFailedPackages { get; } = true;

        public GradleResolveOptions(bool useGradleWrapper, IEnumerable<string> modules)
            : base(DependencyType.GRADLE)
        {
            UseGradleWrapper = useGradleWrapper;
            // Null modules become an empty list, so no extra modules are resolved.
            Modules = modules?.ToList() ?? new List<string>();
        }
    }
}
