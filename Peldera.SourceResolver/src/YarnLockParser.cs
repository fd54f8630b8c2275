/*
 * Reads a Yarn v1 lock file into a dictionary keyed by each entry's header, with quotes and the
 * trailing colon removed. ParseFile groups lines into blocks, each an unindented header followed
 * by indented rows, and hands each block to ParsePackageString. ParsePackageString fills version,
 * resolved, integrity and the two dependency lists. ParseDependencies turns the
 * four-space-indented rows under a dependencies section into "name@range" specs, the form
 * YarnDependenciesProvider matches against header keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver
{
    public static class YarnLockParser
    {
        /// <summary>
        /// Matches a four-space-indented child row whose name is optionally quoted and whose range
        /// is quoted; the replacement turns lodash "^4.17.0" into lodash@^4.17.0.
        /// </summary>
        private const string PackageVersionChildPattern = "^    \"?(?<package>[^\"]*)\"? \"(?<version>.*)\"$";
        private const string PackageVersionChildReplacePattern = "${package}@${version}";

        /// <summary>
        /// The first line is skipped unread, and the second must equal the v1 marker exactly or an
        /// exception is thrown. A file with fewer than two lines gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath)
        {
            var packageLockDependencies = new Dictionary<string, YarnPackageLockDependency>();

            using var sr = new StreamReader(lockFilePath);
            string line;

            // Discard comments
            if (sr.ReadLine() == null)
            {
                return packageLockDependencies;
            }

            if ((line = sr.ReadLine()) == null)
            {
                return packageLockDependencies;
            }

            if (!line.Equals("# yarn lockfile v1"))
            {
                throw new Exception($"yarn lockfile is in a non supported version: {line}");
            }

            var packageRows = new List<string>();

            // An empty line ends the pending block, and so does an unindented line that arrives
            // while rows are pending. Any other line is appended, including a header that arrives
            // when nothing is pending.
            while ((line = sr.ReadLine()) != null)
            {
                if (line == "")
                {
                    if (packageRows.Count > 0)
                    {
                        ParsePackageString(packageRows, packageLockDependencies);
                    }

                    packageRows.Clear();
                }
                else if (packageRows.Count > 0 && !line.StartsWith(" "))
                {
                    ParsePackageString(packageRows, packageLockDependencies);
                    packageRows.Clear();
                }
                else
                {
                    packageRows.Add(line);
                }
            }

            // Flushes the last block when the file doesn't end with an empty line.
            if (packageRows.Any())
            {
                ParsePackageString(packageRows, packageLockDependencies);
            }

            return packageLockDependencies;
        }

        /// <summary>
        /// Matches rows after the header by prefix: version and resolved take their last
        /// space-separated token without quotes, and integrity takes its last token as is. Rows
        /// matching no prefix are ignored. A header repeated later in the file replaces the earlier
        /// entry.
        /// </summary>
        private static void ParsePackageString(IList<string> packageRows, IDictionary<string, YarnPackageLockDependency> dependencies)
        {
            var dependency = new YarnPackageLockDependency();

            // A header such as "a@^1.0.0", "a@^1.2.0": becomes the key a@^1.0.0, a@^1.2.0.
            var packageName = packageRows[0]
                .Replace("\"", "")
                .TrimEnd(':');

            for (var i = 1; i < packageRows.Count; i++)
            {
                var packageRow = packageRows[i];

                if (packageRow.StartsWith("  version"))
                {
                    dependency.Version = packageRow.Split(" ").Last().Trim('"');
                }
                else if (packageRow.StartsWith("  resolved"))
                {
                    dependency.Resolved = packageRow.Split(" ").Last().Trim('"');
                }
                else if (packageRow.StartsWith("  integrity"))
                {
                    dependency.Integrity = packageRow.Split(" ").Last();
                }
                else if (packageRow.StartsWith("  dependencies:"))
                {
                    var innerRows = packageRows
                        .Skip(i + 1)
                        .ToList();

                    dependency.Dependencies = ParseDependencies(innerRows);

                    if (dependency.Dependencies != null)
                    {
                        // Skips the child rows just consumed so they aren't re-read as fields;
                        // e.g. two child rows found at i = 4 move i to 6, and the loop increment
                        // resumes at row 7.
                        i += dependency.Dependencies.Count;
                    }
                }
                else if (packageRow.StartsWith("  optionalDependencies:"))
                {
                    var innerRows = packageRows
                        .Skip(i + 1)
                        .ToList();

                    dependency.OptionalDependencies = ParseDependencies(innerRows);

                    if (dependency.OptionalDependencies != null)
                    {
                        i += dependency.OptionalDependencies.Count;
                    }
                }
            }

            dependencies[packageName] = dependency;
        }

        /// <summary>
        /// Collects rows until the first one not indented by four spaces, so reading stops at the
        /// entry's next field. A row the pattern doesn't match is kept, only trimmed.
        /// </summary>
        private static List<string>? ParseDependencies(IList<string> packageRows)
        {
            var result = new List<string>();

            foreach (var item in packageRows)
            {
                if (!item.StartsWith("    "))
                {
                    return result;
                }

                result.Add(Regex.Replace(item, PackageVersionChildPattern,
                    PackageVersionChildReplacePattern, RegexOptions.Compiled).Trim());
            }

            return result;
        }
    }
}
