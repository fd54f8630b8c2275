/*
 * Turns the text tree printed by Bower's dependency listing into rows that each carry a package
 * name, a version and a depth taken from indentation, and converts a row into a resolved
 * dependency record. ParseBowerDependencyTreeOutput drops the two section header lines and hands
 * every other line to ParseLine, which throws unless the line holds exactly one '#'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class BowerTextTreeRow : ITextTreeRow
    {
        private const string BowerDependencyTreeOutputPrefix = "+--";
        private const string BowerDependencyTreeOutputIgnore = "-- (dependencies)";
        private const string BowerDevDependencyTreeOutputIgnore = "-- (devDependencies)";

        /// <summary>
        /// The name of Dependency.
        /// </summary>
        private string Name { get; set; }

        /// <summary>
        /// The version of dependency.
        /// </summary>
        private string Version { get; set; }

        /// <inheritdoc />
        public int Hierarchy { get; set; }

        /// <inheritdoc />
        public bool ShouldBeIgnored { get; set; }

        /// <inheritdoc />
        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect)
        {
            return ResolvedDependencyCreatorV1.CreateBower(Name, Version, isDirect);
        }
        
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            // A fresh Guid is drawn on each call, so converting the same row twice gives two
            // records with different ids.
            return ResolvedDependencyCreatorV2.CreateBower(Guid.NewGuid(), Name, Version, isDirect);
        }

        public static IReadOnlyCollection<BowerTextTreeRow> ParseBowerDependencyTreeOutput(string rawOutput)
        {
            // Splitting on both "\n" and the platform newline, with empty entries removed, handles
            // either line ending; one malformed line makes the whole parse throw.
            return rawOutput.Split(new[] {"\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
                .Where(c => !c.Contains(BowerDependencyTreeOutputIgnore))
                .Where(c => !c.Contains(BowerDevDependencyTreeOutputIgnore))
                .Select(ParseLine)
                .ToList();
        }

        private static BowerTextTreeRow ParseLine(string bowerOutputLine)
        {
            // For "+-- jquery#3.4.1 (latest is 3.5.0)" the text before the first '(' trims to "+--
            // jquery#3.4.1", splits into "+-- jquery" and "3.4.1", and the name becomes "jquery"
            // once leading '+' and '-' characters and spaces are removed.
            var parts = bowerOutputLine.Split('(')
                .First()
                .Trim()
                .Split("#");
            if (parts.IsNullOrEmpty() || parts.Length != 2)
            {
                throw new Exception($"unexpected bowerOutputLine format. expected to have a phrase with one #. got: {bowerOutputLine}");
            }

            return new BowerTextTreeRow
            {
                Name = parts[0].TrimStart(BowerDependencyTreeOutputPrefix.ToCharArray()).Trim(),
                Version = parts[1],
                Hierarchy = GetHierarchyLevel(bowerOutputLine)
            };
        }

        private static int GetHierarchyLevel(string bowerOutputLine)
        {
            // The depth is the column just past the first "+--": a line starting with it gives 3,
            // one indented by four spaces gives 7, and a line without it gives 2.
            return bowerOutputLine.IndexOf(BowerDependencyTreeOutputPrefix, StringComparison.Ordinal) + BowerDependencyTreeOutputPrefix.Length;
        }
    }
}
