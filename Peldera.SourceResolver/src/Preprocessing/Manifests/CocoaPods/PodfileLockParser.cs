/*
 * Parses the text of a Podfile.lock into resolved CocoaPods dependencies, keyed by the
 * colon-joined names from BuildName. The lines are first split into two sections. The PODS section
 * holds each pod with its version and child lines, and the DEPENDENCIES section names the direct
 * pods; reading stops at SPEC REPOS. The PODS lines are then folded into PodfileLockDependency
 * entries. A final pass turns them into ResolvedDependencyV2 objects whose children carry versions
 * looked up from the parsed entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver.Preprocessing.Manifests.CocoaPods
{
    /// <summary>
    /// Mutable holder filled while the PODS lines are scanned. Children is a set of built child
    /// names, so a repeated child line is kept once.
    /// </summary>
    internal sealed class PodfileLockDependency
    {
        public string Name;
        public string Version;
        public bool IsDirect;
        public ICollection<string> Children = new HashSet<string>();

        public PodfileLockDependency()
        {
        }

        public PodfileLockDependency(string name, string version, bool isDirect)
        {
            Name = name;
            Version = version;
            IsDirect = isDirect;
        }
    }

    public sealed class PodfileLockParser : IPodfileLockParser
    {
        private const string DirectDepsFirstLine = "DEPENDENCIES:";
        private const string PodsFirstLine = "PODS:";
        private const string SpecPodsFirstLine = "SPEC REPOS:";

        public IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent)
        {
            // Splitting on both separators with RemoveEmptyEntries drops blank lines, so section
            // headers can be matched by exact line text.
            var (allDependenciesLines, allDirectPodsLines) =
                SeparateFileLines(fileContent.Split(new[] { "\r\n", "\n", Environment.NewLine },
                    StringSplitOptions.RemoveEmptyEntries));

            var dependencies = ProcessDependencyLines(allDependenciesLines, allDirectPodsLines);

            return GetResolvedDependenciesV2(dependencies);
        }

        private (IEnumerable<string>, IEnumerable<string>) SeparateFileLines(string[] fileLines)
        {
            Ensure.NotNullOrEmpty(nameof(fileLines), fileLines);

            var pods = false;
            var directPods = false;
            var specPods = false;

            var allDependenciesLines = new List<string>();
            var allDirectPodsLines = new HashSet<string>();
            foreach (var line in fileLines)
            {
                // Header lines switch modes and are never stored, and lines before PODS: are
                // ignored. PODS lines are collected while pods is set and SPEC REPOS: has not
                // appeared; SPEC REPOS: ends the loop. After DEPENDENCIES:, every line is taken as
                // a direct pod until SPEC REPOS:. Without that header, every line to the end of
                // the file goes to the direct set.
                switch (line)
                {
                    case PodsFirstLine:
                        pods = true;
                        continue;
                    case DirectDepsFirstLine:
                        directPods = true;
                        continue;
                    case SpecPodsFirstLine:
                        specPods = true;
                        break;
                    default:
                        {
                            if (directPods)
                            {
                                allDirectPodsLines.Add(ParseDirectPodLine(line));
                                continue;
                            }

                            break;
                        }
                }

                if (pods && !specPods)
                {
                    allDependenciesLines.Add(line);
                }

                if (specPods)
                {
                    break;
                }
            }

            return (allDependenciesLines, allDirectPodsLines);
        }

        /// <summary>
        /// Top-level pod lines start with two spaces and a dash, and child lines with four spaces.
        /// A child line never matches the two-space prefix, because its third character is a space,
        /// not a dash.
        /// </summary>
        private IDictionary<string, PodfileLockDependency> ProcessDependencyLines(
            IEnumerable<string> allDependenciesLines, IEnumerable<string> allDirectPodsLines)
        {
            var resultPods = new Dictionary<string, PodfileLockDependency>();
            // The placeholder has no name, so child lines seen before any parent header collect on
            // it and are never stored.
            var lastDependencyHolder = new PodfileLockDependency();
            foreach (var line in allDependenciesLines)
            {
                if (line.StartsWith("  - "))
                {
                    // A trailing colon marks a pod followed by child lines. The previous parent is
                    // stored only when the next parent header arrives, or after the loop ends.
                    var areChildrenLines = line.EndsWith(":");
                    if (!string.IsNullOrEmpty(lastDependencyHolder.Name) && areChildrenLines)
                    {
                        resultPods[lastDependencyHolder.Name] = lastDependencyHolder;
                    }

                    // Example: '  - Firebase/Core (6.0.0):' yields parts Firebase/Core and
                    // (6.0.0), giving name Firebase:Core and version 6.0.0. A line with no
                    // space-separated version has no second part and throws, which the analyzer's
                    // catch reports as FailedToResolve.
                    var dependencyParts = line
                        .Replace("  - ", string.Empty)
                        .Replace("\"", string.Empty)
                        .TrimEnd(':')
                        .Split(" ");
                    var dependencyName = BuildName(dependencyParts[0]);
                    var version = dependencyParts[1].TrimStart('(').TrimEnd(')');
                    // Directness is checked with the raw name, before BuildName, because the
                    // direct set holds names as written in DEPENDENCIES.
                    var currentDependency =
                        new PodfileLockDependency(dependencyName, version, allDirectPodsLines.Contains(dependencyParts[0]));

                    if (areChildrenLines)
                    {
                        lastDependencyHolder = currentDependency;
                    }
                    else
                    {
                        resultPods[dependencyName] = currentDependency;
                    }
                }
                else if (line.StartsWith("    - "))
                {
                    // Example: '    - FirebaseAnalytics (= 6.0.0)' adds
                    // FirebaseAnalytics:FirebaseAnalytics. The version constraint is discarded;
                    // the child's version comes from its own PODS entry.
                    var childrenParts = line
                        .Replace("    - ", string.Empty)
                        .Replace("\"", string.Empty)
                        .Split(" ");
                    var childName = BuildName(childrenParts[0]);

                    lastDependencyHolder.Children.Add(childName);
                }
            }

            // Stores the last parent, since no later header line did so. The ContainsKey check
            // keeps any entry already stored under that name.
            if (!string.IsNullOrEmpty(lastDependencyHolder.Name) &&
                !resultPods.ContainsKey(lastDependencyHolder.Name))
            {
                resultPods[lastDependencyHolder.Name] = lastDependencyHolder;
            }

            return resultPods;
        }

        private string BuildName(string name)
        {
            // Examples: Alamofire becomes Alamofire:Alamofire, and Firebase/Core becomes
            // Firebase:Core; any further slash also becomes a colon.
            return !name.Contains("/") ? name + ":" + name : name.Replace("/", ":");
        }

        private IDictionary<string, ResolvedDependencyV2> GetResolvedDependenciesV2(
            IDictionary<string, PodfileLockDependency> dependencies)
        {
            var result = new Dictionary<string, ResolvedDependencyV2>();

            foreach (var (id, dependency) in dependencies)
            {
                var newDependency = ResolvedDependencyCreatorV2.CreateCocoaPods(
                    Guid.NewGuid(), dependency.Name, dependency.Version, dependency.IsDirect);

                foreach (var childId in dependency.Children)
                {
                    // A child name with no PODS entry makes this lookup throw
                    // KeyNotFoundException, which the analyzer catches.
                    newDependency.Children.Add(new ChildDependencyId(childId, dependencies[childId].Version));
                }

                // Every key in the input map equals its entry's Name, so Add never meets a
                // duplicate here.
                result.Add(dependency.Name, newDependency);
            }

            return result;
        }

        /// <summary>
        /// Example: '  - "Firebase/Core (~&gt; 6.0)"' gives Firebase/Core, the first
        /// space-separated token with its quote marks trimmed.
        /// </summary>
        private string ParseDirectPodLine(string line)
        {
            line = line.Replace("  - ", string.Empty);
            var splitSpace = line.Split(" ")[0];
            return splitSpace.TrimStart('"').TrimEnd('"');
        }
    }
}
