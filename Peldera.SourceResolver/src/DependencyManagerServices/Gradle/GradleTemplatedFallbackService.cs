/*
 * Rewrites a project's build.gradle into a minimal Java build that keeps only its top-level
 * dependencies block, then hands resolution to a wrapped Gradle service. All other members forward
 * straight to that wrapped service. ResolveDependencies does its work in order: read the script,
 * drop interpolated lines, extract the block, strip the trailing comma, fill the template,
 * overwrite the file, then delegate. The original script contents are not kept by this class.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle
{
    public sealed class GradleTemplatedFallbackService : IGradleService
    {
        private readonly IGradleService _gradleService;
        /// <summary>
        /// Multiline mode anchors the match to a line that starts with "dependencies {"; the group
        /// balances nested braces, so the capture ends at the brace that closes the block.
        /// </summary>
        private const string dependenciesPattern = @"^dependencies\s*\{(?<deps>(?>[^{}]+|\{(?<open>)|\}(?<-open>))*(?(open)(?!)))\}";
        private const string template = "apply plugin: 'java'\napply plugin: 'eclipse'\n\nrepositories {\n  mavenCentral()\n}\n\njar {\n  baseName = ''\n}\n\ndependencies {\n@deps\n}";

        public delegate GradleTemplatedFallbackService Factory();

        public GradleTemplatedFallbackService(IGradleService gradleService)
        {
            // The wrapped service is held as the result of its own Clone rather than as the
            // instance passed in.
            _gradleService = gradleService.Clone();
        }


        public DependencyType DependencyType => _gradleService.DependencyType;
        public bool IsInstalled()
        {
            return _gradleService.IsInstalled();
        }

        public bool IsInstalled(bool useWrapper)
        {
            return _gradleService.IsInstalled(useWrapper);
        }

        public IGradleService Clone()
        {
            // Passes the wrapped service, which the constructor clones again for the new instance.
            return new GradleTemplatedFallbackService(_gradleService);
        }

        public DependencyServiceResolutionResult<GradleTextTreeRow> ResolveDependencies(string workingDirectory, bool ignoreFailedDependencies, bool useWrapper = false)
        {
            var pathToBuildScipt = Path.Combine(workingDirectory, "build.gradle");
            var currentFileLines = File.ReadAllLines(pathToBuildScipt);
            // Whole lines containing "${" are dropped, so a dependency declared with string
            // interpolation disappears from the rewritten build rather than being kept in part.
            var variablesTrimmed = RemoveVariables(currentFileLines);
            var dependencies = ExtractDependencies(variablesTrimmed);
            // When no block matches, the "deps" group's value is empty, CleanDependencies returns
            // an empty string, and the template gets an empty dependencies block.
            var newFile = template.Replace("@deps", dependencies);
            // The build script must be replaced before delegating, since the wrapped service
            // resolves whatever build.gradle is in the working directory.
            File.WriteAllText(pathToBuildScipt, newFile);

            return _gradleService.ResolveDependencies(workingDirectory, ignoreFailedDependencies, useWrapper);
        }

        private string ExtractDependencies(string fileContent)
        {
            // Only the first match is used, and ^ in multiline mode needs "dependencies" at the
            // very start of a line, so an indented block, such as one nested in another block, is
            // not matched.
            var dependencies = Regex.Match(fileContent, dependenciesPattern, RegexOptions.Multiline).Groups["deps"]?.Value;
            dependencies = CleanDependencies(dependencies);
            return dependencies;
        }

        private string CleanDependencies(string dependencies)
        {
            // Example: "\n  compile 'a:b:1',\n  compile 'c:d:2',\n" keeps two lines, and the last
            // becomes "  compile 'c:d:2'". TrimEnd removes only commas at the very end, so a space
            // after the comma leaves it in place.
            var dependenciesLines = dependencies?.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            if (dependenciesLines != null && dependenciesLines.Length > 0)
            {
                // Only reached when the captured block has at least one non-blank line, since Last
                // needs at least one element.
                var lastDependency = dependenciesLines.Last();
                lastDependency = lastDependency?.TrimEnd(',');
                dependenciesLines[dependenciesLines.Length - 1] = lastDependency;
            }
            // Kept lines retain their original indentation and are rejoined with '\n'.
            dependencies = string.Join('\n', dependenciesLines);
            return dependencies;
        }

        private string RemoveVariables(string[] fileLines)
        {
            fileLines = fileLines.Where(l => !l.Contains("${")).ToArray();

            // Joining with '\n' gives the multiline regex one line-ending style, since
            // ReadAllLines already stripped the originals.
            return string.Join('\n', fileLines);
        }

        /// <summary>
        /// Forwards unchanged: the build script is not rewritten for module resolution.
        /// </summary>
        public DependencyServiceResolutionResult<GradleTextTreeRow> ResolveModuleDependencies(
            string workingDirectory,
            string moduleName,
            bool ignoreFailedDependencies,
            bool useWrapper = false)
        {
            return _gradleService.ResolveModuleDependencies(workingDirectory, moduleName, ignoreFailedDependencies, useWrapper);
        }


    }
}
