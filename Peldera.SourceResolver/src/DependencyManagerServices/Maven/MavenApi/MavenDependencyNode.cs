/*
 * Data shape of one resolved Maven artifact: its coordinates, scope, optional flag, repositories
 * and failures, plus pre-managed values, an overriding node and a flag for a failed nested
 * resolution.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    public class MavenDependencyNode
    {
        public string ArtifactId { get; set; }
        public string GroupId { get; set; }
        public string Extension { get; set; }
        public string Classifier { get; set; }
        public string Version { get; set; }
        public ICollection<string> Repositories { get; set; }
        public string Scope { get; set; }
        public bool IsOptional { get; set; }
        public ICollection<ResolutionFailure> Failures { get; set; }
        public string PremanagedVersion { get; set; }
        public string PremanagedScope { get; set; }
        public HierarchicalMavenDependencyNode OverridingNode { get; set; }
        public bool NestedNodeResolutionFailed { get; set; }

        /// <summary>
        /// Formats as groupId:artifactId:version, for example g:a:1.0; the extension and the
        /// classifier are left out.
        /// </summary>
        public override string ToString()
        {
            return $"{GroupId}:{ArtifactId}:{Version}";
        }
    }
}
