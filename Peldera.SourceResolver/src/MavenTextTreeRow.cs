/*
 * Parses the text output of Maven's dependency:tree into one row per dependency line. Each row
 * records its depth as the position just past its "+- " or "\- " marker. Rows map to resolved
 * dependencies, with development status decided from the Maven scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class MavenTextTreeRow : ITextTreeRow
    {
        private static readonly string[] MavenDependencyTreeDependencyOutputPrefix =
        {
            "+- ",
            "\\- "
        };

        private string ArtifactId { get; set; }

        private string GroupId { get; set; }

        private string Scope { get; set; }

        private string Version { get; set; }

        public int Hierarchy { get; set; }

        /// <summary>
        /// Never set by Parse, so it stays false for every parsed row.
        /// </summary>
        public bool ShouldBeIgnored { get; set; }

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) =>
            ResolvedDependencyCreatorV1.CreateMaven(GroupId, ArtifactId, Version, isDirect, SwiftPmResolution.IsDevelopmentScope(Scope));

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), GroupId, ArtifactId, Version, isDirect, SwiftPmResolution.IsDevelopmentScope(Scope));

        /// <summary>
        /// Empty lines are removed before the first line is skipped, so a leading blank line cannot
        /// shift which line is dropped.
        /// </summary>
        public static IReadOnlyCollection<MavenTextTreeRow> Parse(string rawOutput)
        {
            return rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1) // skip first line with project name and packaging
                .Select(ParseLine)
                .ToList();
        }

        private static MavenTextTreeRow ParseLine(string outputLine)
        {
            var hierarchyLevel = GetHierarchyLevel(outputLine);

            // Fields follow groupId:artifactId:packaging:version:scope. The packaging at index 2
            // is not used, and a line with fewer than five fields makes the indexing throw.
            var parts = outputLine.Substring(hierarchyLevel).Split(":");
            var groupId = parts[0];
            var artifactId = parts[1];
            var version = parts[3];
            var scope = parts[4];

            return new MavenTextTreeRow
            {
                GroupId = groupId,
                ArtifactId = artifactId,
                Version = version,
                Scope = scope,
                Hierarchy = hierarchyLevel
            };
        }

        /// <summary>
        /// Takes the larger IndexOf of the two markers and adds the marker length of 3. Example: "|
        /// +- org.a:b:jar:1.0:compile" has "+- " at 3, so the level is 6 and the text after it
        /// starts at the group id. A line with neither marker throws.
        /// </summary>
        private static int GetHierarchyLevel(string outputLine)
        {
            var delimiterIndex = MavenDependencyTreeDependencyOutputPrefix.Max(outputLine.IndexOf);
            if (delimiterIndex < 0)
            {
                throw new Exception($"Failed to parse maven raw dependency line. " +
                                    $"expected to start with one of: {string.Join(",", MavenDependencyTreeDependencyOutputPrefix)}. got: {outputLine}");
            }

            return delimiterIndex + MavenDependencyTreeDependencyOutputPrefix.Max(c => c.Length);
        }
    }
}
