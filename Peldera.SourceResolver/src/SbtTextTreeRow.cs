/*
 * Turns sbt dependency graph text into a flattened list of rows annotated with depth, and converts
 * each row into a V1 or V2 resolved dependency. Parse first matches every quoted "source" ->
 * "target" edge. The first edge's source is treated as the root, whose targets are the direct
 * dependencies; every other edge is linked into a shared node map keyed by the quoted text. Parse
 * then walks that graph depth-first from the direct dependencies, emitting one row for each node
 * that isn't evicted, with its depth in Hierarchy. ShouldBeIgnored and SetAsDevDependency let
 * callers flag rows after parsing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;


namespace Peldera.SourceResolver
{
    public sealed class SbtTextTreeRow : ITextTreeRow
    {
        /// <summary>
        /// Used by callers that build rows directly; parsed rows come instead from the private
        /// constructor through CreateSbtTextTreeRow, which leaves Development false.
        /// </summary>
        public SbtTextTreeRow(string organization, string name, string version, bool development, int hierarchy)
        {
            this.Name = name;
            this.Version = version;
            this.Hierarchy = hierarchy;
            this.Development = development;
            this.Organization = organization;
        }

        private SbtTextTreeRow()
        {
        }

        private string Organization { get; set; }
        private string Name { get; set; }
        private string Version { get; set; }
        private bool Development { get; set; }

        public int Hierarchy { get; set; }

        public bool ShouldBeIgnored { get; set; }


        /// <summary>
        /// isDirect comes from the caller, because a row records only its depth and not whether it
        /// is direct.
        /// </summary>
        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect)
        {
            return ResolvedDependencyCreatorV1.CreateSbt(this.Organization, this.Name, this.Version, isDirect, this.Development);
        }

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            // Assigns a fresh GUID on every call, so converting the same row twice yields two
            // different ids.
            return ResolvedDependencyCreatorV2.CreateSbt(Guid.NewGuid(), this.Organization, this.Name, this.Version, isDirect, this.Development);
        }

        /// <summary>
        /// Matches one edge line: leading whitespace, a quoted source, "-&gt;", a quoted target,
        /// then optional bracketed suffixes, ending at \n. Text of any other shape produces no
        /// match and is skipped. Without Singleline, .* cannot run across a line break.
        /// </summary>
        private const string DiscardUnnecessaryLinesRegex =
            "\\s+\"(?<source>.*)\"\\s+->\\s+\"(?<target>.*)\"(\\s+(?<evicted>\\[.*\\]))*\\n";

        /// <summary>
        /// The result is never marked partial; input with no matching edge yields an empty list.
        /// </summary>
        public static DependencyServiceResolutionResult<SbtTextTreeRow> Parse(string rawOutput)
        {
            var directDependencies = new List<SbtDependency>();
            var allDependencies = new Dictionary<string, SbtDependency>();
            ParseFileOutputToObjects(allDependencies, directDependencies, rawOutput);

            var dependencies = BuildSbtTextTree(allDependencies, directDependencies);
            return new DependencyServiceResolutionResult<SbtTextTreeRow>
            {
                Dependencies = dependencies,
                IsPartialResult = false
            };
        }

        private static void ParseFileOutputToObjects(IDictionary<string, SbtDependency> allDependencies,
            ICollection<SbtDependency> directDependencies,
            string rawOutput)
        {
            // Empty until the first edge, whose source then becomes the root; every later edge
            // from that same source is read as a direct dependency, even when other edges came in
            // between.
            var currentDependency = string.Empty;
            foreach (Match line in Regex.Matches(rawOutput, DiscardUnnecessaryLinesRegex))
            {
                var parent = line.Groups["source"].Value;
                var child = line.Groups["target"].Value;
                var evicted = line.Groups["evicted"].Value;

                if ((string.IsNullOrEmpty(currentDependency) || parent == currentDependency))
                {
                    var directDependency = CreateIfNotExists(allDependencies, child);
                    // A target reached twice from the root is added twice here, so its rows are
                    // emitted twice.
                    directDependencies.Add(directDependency);
                    currentDependency = parent;
                }
                else
                {
                    var sbtArtifact = CreateIfNotExists(allDependencies, parent);
                    // The bracketed suffix of this edge sets the Evicted flag of its source node,
                    // not its target; when one source has several edges, the last edge decides.
                    sbtArtifact.Evicted = !string.IsNullOrEmpty(evicted);

                    var target = CreateIfNotExists(allDependencies, child);
                    // Nodes are shared through the map, so a target reached from two parents
                    // appears, with its whole subtree, under both.
                    sbtArtifact.Children.Add(target);
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order walk; parentHierarchy starts at -1 so that direct dependencies get
        /// 0. An evicted node emits no row and leaves the depth unchanged, so its children take its
        /// place: with direct A (0), A's child B evicted and B's child C, C gets Hierarchy 1.
        /// </summary>
        private static IReadOnlyCollection<SbtTextTreeRow> BuildSbtTextTree(IDictionary<string, SbtDependency> allDependencies,
            IEnumerable<SbtDependency> dependencies,
            int parentHierarchy = -1)
        {
            var builderRow = new List<SbtTextTreeRow>();
            foreach (var dependency in dependencies)
            {
                var currentHierarchy = parentHierarchy;
                // Every node reached by an edge is already in the map, so this returns the same
                // node; it adds an empty node only for text not seen before.
                var fullDependency = CreateIfNotExists(allDependencies, dependency.Text);
                if (!fullDependency.Evicted)
                {
                    currentHierarchy++;
                    builderRow.Add(CreateSbtTextTreeRow(dependency.Text, currentHierarchy));
                }

                builderRow.AddRange(BuildSbtTextTree(allDependencies, fullDependency.Children, currentHierarchy));
            }

            return builderRow;
        }

        /// <summary>
        /// Returns the single node for a given text, adding a childless node that isn't evicted on
        /// first sight, so each distinct quoted string maps to one node.
        /// </summary>
        private static SbtDependency CreateIfNotExists(IDictionary<string, SbtDependency> map, string dependency)
        {
            if (map.TryGetValue(dependency, out var existingValue))
                return existingValue;

            existingValue = new SbtDependency(dependency);
            map.TryAdd(dependency, existingValue);
            return existingValue;
        }

        /// <summary>
        /// Splits on colons into organization, name and version, trimming each part and using an
        /// empty string for any missing one; "org:lib:1.0" gives org, lib and 1.0, and a fourth or
        /// later part is dropped.
        /// </summary>
        private static SbtTextTreeRow CreateSbtTextTreeRow(string dependency, int hierarchy)
        {
            var parts = dependency.Split(":");

            return new SbtTextTreeRow
            {
                Hierarchy = hierarchy,
                Name = parts.ElementAtOrDefault(1)?.Trim() ?? string.Empty,
                Version = parts.ElementAtOrDefault(2)?.Trim() ?? string.Empty,
                Organization = parts.ElementAtOrDefault(0)?.Trim() ?? string.Empty,
            };
        }

        /// <summary>
        /// Compares organization, name and version only, so rows at different depths or with
        /// different development flags count as equal; a null argument gives false.
        /// </summary>
        public bool Compare(SbtTextTreeRow obj)
        {
            return obj != null &&
                Name == obj.Name &&
                Organization == obj.Organization &&
                Version == obj.Version;
        }

        /// <summary>
        /// Both conversions read this flag, so it must be set before ToResolvedDependency or
        /// ToResolvedDependencyV2 is called.
        /// </summary>
        public void SetAsDevDependency()
        {
            this.Development = true;
        }

        /// <summary>
        /// Graph node for one quoted edge endpoint: Text is the raw quoted text, and Children holds
        /// the targets of the edges leaving it.
        /// </summary>
        internal sealed class SbtDependency
        {
            public SbtDependency(string name)
            {
                this.Text = name;
                this.Evicted = false;
                this.Children = new List<SbtDependency>();
            }

            public string Text { get; }
            public bool Evicted { get; set; }
            public List<SbtDependency> Children { get; }
        }
    }
}
