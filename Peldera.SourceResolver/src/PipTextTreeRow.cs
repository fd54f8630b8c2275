/*
 * Parses dependency tree text into rows. Lines without "- " are roots written as "name==version",
 * and lines with the marker become children whose Hierarchy is the marker's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class PipTextTreeRow : ITextTreeRow
    {
        private const string PipDependencyTreeDependencyOutputPrefix = "- ";

        public int Hierarchy { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public bool ShouldBeIgnored { get; set; } = false;

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) => ResolvedDependencyCreatorV1.CreatePip(Name, Version, isDirect);

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) => ResolvedDependencyCreatorV2.CreatePip(Guid.NewGuid(), Name, Version, isDirect);

        /// <summary>
        /// Every non-empty line becomes a row; there is no header line to skip.
        /// </summary>
        public static IReadOnlyCollection<PipTextTreeRow> Parse(string rawOutput)
        {
            return rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseLine)
                .ToList();
        }

        private static PipTextTreeRow ParseLine(string outputLine)
        {
            var hierarchyLevel = GetHierarchyLevel(outputLine);
            if (hierarchyLevel != 0)
            {
                return GetChildDependency(outputLine, hierarchyLevel);
            }

            return GetRootDependency(outputLine);
        }

        private static int GetHierarchyLevel(string outputLine)
        {
            // A missing "- " gives -1, which is clamped to 0 and sends the line to
            // GetRootDependency.
            return Math.Max(outputLine.IndexOf(PipDependencyTreeDependencyOutputPrefix, StringComparison.Ordinal), 0);
        }

        private static PipTextTreeRow GetRootDependency(string outputLine)
        {
            // Example: "requests==2.28.1" gives name requests and version 2.28.1; a line without
            // "==" makes parts[1] throw.
            var parts = outputLine.Split("==");
            return new PipTextTreeRow {Name = parts[0], Version = parts[1], Hierarchy = 0};
        }

        private static PipTextTreeRow GetChildDependency(string outputLine, int hierarchy)
        {
            // Example: for "  - idna [required: >=2.5, installed: 3.4]" the hierarchy is 2. The
            // text after the marker splits on spaces, the first token idna is the name, and the
            // last token "3.4]" loses its ']' to give 3.4.
            var parts = outputLine.Substring(hierarchy + PipDependencyTreeDependencyOutputPrefix.Length).Split(" ");
            return new PipTextTreeRow
            {
                Name = parts[0].Trim(),
                Version = parts[^1].TrimEnd(']'),
                Hierarchy = hierarchy
            };
        }
    }
}
