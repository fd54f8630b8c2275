/*
 * Factory methods that build a ResolvedDependency for each supported package manager, setting the
 * module type and, where the ecosystem has them, group and artifact data or a resolved URL.
 * Gradle, Maven and Sbt names join the group or organization and the artifact with a colon, so
 * group "g" and artifact "a" give "g:a". The other managers use the plain name.
 */
namespace Peldera.SourceResolver
{
    public static class ResolvedDependencyCreator
    {
        public static ResolvedDependency CreateGradle(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependency(
                groupId + ":" + artifactId, version, isDirect, isDevelopment, ResolvingModuleType.Gradle,
                new ResolvedDependencyAdditionalData { ArtifactId = artifactId, GroupId = groupId });
        }
        public static ResolvedDependency CreateMaven(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependency(
                groupId + ":" + artifactId, version, isDirect, isDevelopment, ResolvingModuleType.Maven,
                new ResolvedDependencyAdditionalData { ArtifactId = artifactId, GroupId = groupId });
        }
        /// <summary>
        /// Bower, NuGet and Pip take no development flag and always pass false for it.
        /// </summary>
        public static ResolvedDependency CreateBower(string name, string version, bool isDirect)
        {
            return new ResolvedDependency(name, version, isDirect, false, ResolvingModuleType.Bower);
        }
        public static ResolvedDependency CreateNpm(string name, string version, bool isDirect, bool isDevelopment, string resolvedUrl = null)
        {
            return new ResolvedDependency(
                name, version, isDirect, isDevelopment, ResolvingModuleType.Npm,
                new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl });
        }
        /// <summary>
        /// Unlike CreateNpm, isDevelopment comes before isDirect in this signature, so positional
        /// callers must pass them in this order; they are swapped back when handed to the
        /// constructor.
        /// </summary>
        public static ResolvedDependency CreateYarn(string name, string version, bool isDevelopment, bool isDirect, string resolvedUrl = null)
        {
            return new ResolvedDependency(
                name, version, isDirect, isDevelopment, ResolvingModuleType.Yarn,
                new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl });
        }
        public static ResolvedDependency CreateNuget(string name, string version, bool isDirect)
        {
            return new ResolvedDependency(name, version, isDirect, false, ResolvingModuleType.Nuget);
        }
        public static ResolvedDependency CreatePip(string name, string version, bool isDirect)
        {
            return new ResolvedDependency(name, version, isDirect, false, ResolvingModuleType.Pip);
        }
        public static ResolvedDependency CreateComposer(string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependency(name, version, isDirect, isDevelopment, ResolvingModuleType.Composer);
        }
        /// <summary>
        /// Unlike the Gradle and Maven factories, no additional data with the organization and name
        /// is attached.
        /// </summary>
        public static ResolvedDependency CreateSbt(string organization, string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependency(organization + ":" + name, version, isDirect, isDevelopment, ResolvingModuleType.Sbt);
        }
        /// <summary>
        /// Builds a throwaway Sbt dependency only to read its Id, with both flags false.
        /// </summary>
        public static ResolvedDependencyId CreateSbtParentId(string organization, string name, string version)
        {
            return new ResolvedDependency(organization + ":" + name, version, false, false, ResolvingModuleType.Sbt).Id;
        }
    }
}
