/*
 * Turns the text of Gradle's dependencies report into flat tree rows and maps each row to a
 * resolved dependency. Parse splits the output into lines,
 * SplitGradleOutputByDependencyConfigurations cuts them into configuration blocks separated by
 * blank lines and filters them by scope name, and ShouldIgnoreSection drops blocks with no real
 * tree. ParseSingleOutputLine then turns each remaining line into a row through
 * ExtractGradleDependencyProperties and CleanVersion. Each row keeps the character offset of its
 * name as Hierarchy, so deeper entries get larger values. A failed resolution either throws or,
 * when failures are ignored, marks the whole result as partial.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public sealed class GradleTextTreeRow : ITextTreeRow
    {
        /// <summary>
        /// The row fields are set only by the object initialisers in ParseSingleOutputLine and are
        /// read back by the two conversion methods.
        /// </summary>
        private string GroupId { get; set; }

        private string ArtifactId { get; set; }

        private string Version { get; set; }

        private bool Development { get; set; }

        private bool Plugin { get; set; }

        /// <summary>
        /// Offset where the name starts after the tree drawing, e.g. 4 for "+--- a:b:1" and 9 for
        /// "|    +--- a:b:1", so it grows by 5 per nesting level.
        /// </summary>
        public int Hierarchy { get; set; }

        /// <summary>
        /// Set to true only for project rows, which stay in the result but carry the fixed version
        /// "1".
        /// </summary>
        public bool ShouldBeIgnored { get; set; } = false;

        public ResolvedDependencyV1 ToResolvedDependency(bool isDirect) =>
            ResolvedDependencyCreatorV1.CreateGradle(GroupId, ArtifactId, Version, isDirect, Development, Plugin);

        /// <summary>
        /// Each call creates a fresh Guid, so converting the same row twice yields two different
        /// ids.
        /// </summary>
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
            ResolvedDependencyCreatorV2.CreateGradle(Guid.NewGuid(), Version, isDirect, Development, Plugin, ArtifactId, GroupId);

        /// <summary>
        /// Characters that can start a tree line; used to find the first dependency line and
        /// trimmed off before Hierarchy is measured.
        /// </summary>
        private static readonly char[] DependencyCharsPrefix =
        {
            '+',
            '|',
            '\\'
        };

        /// <summary>
        /// A version containing any of these is treated as an unresolved declaration such as "1.+"
        /// or "[1.0,2.0)", and its row is dropped.
        /// </summary>
        private static readonly char[] VersionRangeDeclaration =
        {
            '+',
            '[',
            ']',
            '(',
            ')'
        };

        /// <summary>
        /// Lines are split on both "\n" and the platform newline, so Unix and Windows output give
        /// the same lines. Rows stay in report order across configurations, and IsPartialResult is
        /// true if any kept row had a FAILED version that was tolerated. With
        /// ignoreFailedDependencies false, the first FAILED row throws and nothing is returned.
        /// </summary>
        public static DependencyServiceResolutionResult<GradleTextTreeRow> Parse(
            string rawOutput,
            bool ignoreFailedDependencies,
            ICollection<string> excludedScopes = null,
            ICollection<string> includedScopes = null,
            ICollection<string> devDependenciesScopes = null,
            ICollection<string> pluginDependenciesScopes = null)
        {
            // Results with a null row (ranges or missing versions) are filtered out before the
            // fold, which ORs the partial flags together and appends the rows to an immutable
            // list.
            var parsingResult = SplitGradleOutputByDependencyConfigurations(
                    rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.None).ToList(),
                    excludedScopes,
                    includedScopes)
                .Where(deps => !ShouldIgnoreSection(deps.DependencyTextRows))
                .SelectMany(deps =>
                    deps.DependencyTextRows
                        .Select(dependencyRow => ParseSingleOutputLine(
                            dependencyRow,
                            deps.Group,
                            ignoreFailedDependencies,
                            devDependenciesScopes,
                            pluginDependenciesScopes))
                        .Where((parseResult) => parseResult.row != null))
                .Aggregate(
                    (shouldMarkAsPartial: false, rows: ImmutableList<GradleTextTreeRow>.Empty),
                    (result, rowResult) => (
                        shouldMarkAsPartial: result.shouldMarkAsPartial || rowResult.shouldMarkAsPartial,
                        rows: result.rows.Add(rowResult.row)));

            return new DependencyServiceResolutionResult<GradleTextTreeRow>
            {
                Dependencies = parsingResult.rows,
                IsPartialResult = parsingResult.shouldMarkAsPartial
            };
        }

        /// <summary>
        /// Returns one entry per configuration block that passes the scope filter, with the header
        /// line removed from its rows; null or empty output gives an empty list.
        /// </summary>
        private static IEnumerable<GroupDependencies> SplitGradleOutputByDependencyConfigurations(
            IReadOnlyCollection<string> gradleOutput,
            ICollection<string> excludedScopes,
            ICollection<string> includedScopes)
        {
            var configurationDependencies = new List<GroupDependencies>();

            if (gradleOutput == null || gradleOutput.Count == 0)
            {
                return configurationDependencies;
            }

            if (excludedScopes == null)
            {
                excludedScopes = new List<string>();
            }

            if (includedScopes == null)
            {
                includedScopes = new List<string>();
            }

            // Starts at the header line just above the first tree line; if no line begins with a
            // tree character, the loop below never runs.
            var groupStartIndex = FindStartingIndex(gradleOutput);

            while (groupStartIndex < gradleOutput.Count)
            {
                // A gradle dependency configuration contains all raw text rows
                // until the next empty row, starting with the configuration name
                // e.g.  "runtimeClasspath - Runtime classpath of source set 'main'."
                var singleConfigurationText = gradleOutput.Skip(groupStartIndex)
                    .TakeWhile(c => !c.IsNullOrWhitespace()).ToList();

                // Consecutive blank lines give an empty block, which is skipped while the index
                // still moves on by one.
                if (singleConfigurationText.Any())
                {
                    var group = ParseConfigurationName(singleConfigurationText.First());
                    // A non-empty includedScopes wins: only the names it holds pass and
                    // excludedScopes is ignored; otherwise every name not in excludedScopes
                    // passes.
                    var shouldParseConfigurationDependencies = includedScopes.Count > 0 && includedScopes.Contains(group) ||
                                                               (!includedScopes.Any() && !excludedScopes.Contains(group));
                    if (shouldParseConfigurationDependencies)
                    {
                        configurationDependencies.Add(new GroupDependencies
                        {
                            Group = group,
                            DependencyTextRows = singleConfigurationText.Skip(1).ToList()
                        });
                    }
                }

                // The +1 steps over the blank separator line. Example: a header at index 2
                // followed by one dependency line gives a block of 2, so the next block starts at
                // index 5.
                groupStartIndex += singleConfigurationText.Count + 1;
            }

            return configurationDependencies;
        }

        /// <summary>
        /// Returns the index just before the first line starting with '+', '|' or '\', which the
        /// caller treats as the configuration header, or Count when no such line exists.
        /// </summary>
        private static int FindStartingIndex(IReadOnlyCollection<string> gradleOutput)
        {
            var possibleStartIndex = gradleOutput
                .Select((line, index) => (line, index))
                .Where(tuple => DependencyCharsPrefix.Any(tuple.line.StartsWith))
                .Select(tuple => tuple.index);
            return possibleStartIndex.Any() ? possibleStartIndex.First() - 1 : gradleOutput.Count;
        }

        /// <summary>
        /// A block is skipped when it has no rows, when its first row is "No dependencies", or when
        /// its first row has no "-- " tree marker and GetHierarchyLevel returns -1.
        /// </summary>
        private static bool ShouldIgnoreSection(IReadOnlyCollection<string> flatDependencies) =>
            flatDependencies.IsNullOrEmpty() ||
            flatDependencies.First().Equals("No dependencies") ||
            GetHierarchyLevel(flatDependencies.First().Trim()) < 0;

        private sealed class GroupDependencies
        {
            public string Group { get; set; }

            public IReadOnlyCollection<string> DependencyTextRows { get; set; }
        }

        /// <summary>
        /// Returns a null row for lines that must be dropped; Parse filters those out.
        /// </summary>
        private static (bool shouldMarkAsPartial, GradleTextTreeRow row) ParseSingleOutputLine(
            string flatDependencyLine,
            string dependencyGroup,
            bool ignoreFailedDependencies,
            ICollection<string> devDependenciesScopes,
            ICollection<string> pluginDependenciesScopes)
        {
            var markAsPartial = false;
            ExtractGradleDependencyProperties(
                flatDependencyLine,
                out var packageId,
                out var artifactId,
                out var version,
                out var hierarchyIndex);

            if (pluginDependenciesScopes == null)
            {
                pluginDependenciesScopes = new List<string>();
            }

            var isPlugin = pluginDependenciesScopes.Contains(dependencyGroup);
            // Project rows return before the version checks, so their missing version does not
            // drop them; they get version "1", are marked development and are flagged
            // ShouldBeIgnored.
            if (packageId.EqualsIgnoreCase("project"))
            {
                return (markAsPartial, new GradleTextTreeRow
                {
                    GroupId = packageId,
                    ArtifactId = artifactId,
                    Version = "1",
                    Hierarchy = hierarchyIndex,
                    Development = true,
                    Plugin = isPlugin,
                    ShouldBeIgnored = true
                });
            }

            // Empty versions and range declarations yield no row and leave the partial flag false.
            if (version.IsNullOrWhitespace() || version.Any(VersionRangeDeclaration.Contains))
            {
                return (false, null);
            }

            // A tolerated FAILED row is still returned, with FAILED left in its version text, and
            // flags the result as partial.
            if (version.EndsWith("FAILED", StringComparison.OrdinalIgnoreCase))
            {
                if (!ignoreFailedDependencies)
                {
                    throw new PrivateArtifactoryInaccessibleException(
                        $"Gradle failed to resolve {packageId} {artifactId} {version}",
                        ResolvingModuleType.Gradle);
                }

                markAsPartial = true;
            }

            if (devDependenciesScopes == null)
            {
                devDependenciesScopes = new List<string>();
            }

            // A configuration counts as development when its name contains "test" or "development"
            // in any case, e.g. testRuntimeClasspath, or when it is listed in
            // devDependenciesScopes.
            var inDevelopmentScope =
                dependencyGroup.ToLower().Contains("test") || dependencyGroup.ToLower().Contains("development") ||
                devDependenciesScopes.Contains(dependencyGroup);

            return (markAsPartial, new GradleTextTreeRow
            {
                GroupId = packageId,
                ArtifactId = artifactId,
                Version = version,
                Hierarchy = hierarchyIndex,
                Development = inDevelopmentScope,
                Plugin = isPlugin
            });
        }

        /// <summary>
        /// Fills the four out values from one tree line, and any field that cannot be found stays
        /// an empty string. The line is split on ':' after trailing whitespace is trimmed, and the
        /// number of parts picks the case.
        /// </summary>
        private static void ExtractGradleDependencyProperties(
            string flatDependencyLine,
            out string groupId,
            out string artifactId,
            out string version,
            out int hierarchyIndex)
        {
            var splitLine = flatDependencyLine.TrimEnd().Split(':');
            hierarchyIndex = GetHierarchyLevel(flatDependencyLine);
            // Trace for "+--- com.example:lib:1.0": hierarchyIndex is 4, splitLine[0] is "+---
            // com.example", trimming '+' leaves "--- com.example", and Substring(4) gives
            // "com.example".
            groupId = splitLine[0].Trim(DependencyCharsPrefix).Substring(hierarchyIndex).Trim();

            artifactId = string.Empty;
            version = string.Empty;

            if (splitLine.Length == 3)
            {
                /* line with group id declaration and version arrow. e.g. "+--- com.example:exampleLibrary:{strictly 3.2.0} -> 3.2.4"
                \--- com.google.android:collect:1.0.0'}' -> 1.0.0
                +--- org.springframework.shell:spring-shell:2.0.0.RELEASE
                "
                 */
                artifactId = splitLine[1].Trim();
                // Only the text after the last "->" is kept, so "{strictly 3.2.0} -> 3.2.4" gives
                // 3.2.4.
                var versionParts = splitLine[2].Split("->");
                version = CleanVersion(versionParts.Last());
            }
            else if (splitLine.Length < 2)
            {
                // A line with no ':' leaves artifactId and version empty, so ParseSingleOutputLine
                // drops it unless its group is "project".
                return;
            }

            // This also runs after the three-part case, where splitLine[1] normally holds no arrow
            // and nothing changes.
            var artifactAndVersion = splitLine[1].Split("->");
            if (artifactAndVersion.Length == 2)
            {
                // line with no group is presented. e.g.  --- byte-buddy -> 1.9.14
                artifactId = artifactAndVersion[0].Trim();
                version = CleanVersion(artifactAndVersion[1]);
            }

            // The whole second part, untrimmed, becomes the artifact id, and version stays empty.
            if (splitLine.Length == 2 && splitLine[0].EndsWith("project"))
            {
                // line with no version is declared. project. e.g. +--- project libs:junitandroid
                artifactId = splitLine[1];
            }
        }

        /// <summary>
        /// Removes the (n), (*) and (c) markers wherever they appear and then trims, e.g. "1.2.3
        /// (*)" becomes "1.2.3".
        /// </summary>
        private static string CleanVersion(string originalVersion) =>
            originalVersion
                .Replace("(n)", "")
                .Replace("(*)", "")
                .Replace("(c)", "")
                .Trim();

        /// <summary>
        /// Returns the offset just past the first "-- " once leading '+', '|' and '\' are trimmed,
        /// or -1 when there is no marker. Both Hierarchy and the name offset in
        /// ExtractGradleDependencyProperties use this value.
        /// </summary>
        private static int GetHierarchyLevel(string flatDependencyLine)
        {
            var index = flatDependencyLine.Trim(DependencyCharsPrefix).IndexOf("-- ", StringComparison.Ordinal);
            return index < 0 ? index : index + "-- ".Length;
        }

        /// <summary>
        /// Returns the text before the first " - ", or the whole line when the delimiter is missing
        /// or sits at position 0.
        /// </summary>
        private static string ParseConfigurationName(string firstLine)
        {
            // e.g. "compileClasspath - Compilation classpath of source set 'injection'."
            const string descriptionDelimiter = " - ";
            var descriptionDelimiterIndex = firstLine.IndexOf(descriptionDelimiter, StringComparison.Ordinal);
            return descriptionDelimiterIndex < 1
                ? firstLine
                : firstLine.Substring(0, descriptionDelimiterIndex);
        }
    }
}
