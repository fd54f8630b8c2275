/*
 * Rewrites Gradle build files into an embedded common template, following the Android variant but
 * with a simpler structure. ApplyTemplate processes the root file from the supplied text and then
 * each module's build file, read from disk. Each file's text first goes through the cleaner's
 * bracket cleaning and is then parsed. Only top-level dependencies, ext, def and apply-plugin
 * nodes are kept, and dependencies are filtered against the ext and def variables before the root
 * placeholders are filled and the file is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Models;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Utils.EmbeddedResources;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates
{
    public sealed class CommonFallbackTemplate : IFallbackTemplate
    {
        private const string DefaultTab = "    ";

        private readonly IGradleParserService _parserService;
        private readonly DependenciesCleaner _dependenciesCleaner;

        public CommonFallbackTemplate(IGradleParserService parserService, DependenciesCleaner dependenciesCleaner)
        {
            _parserService = parserService;
            _dependenciesCleaner = dependenciesCleaner;
        }

        /// <summary>
        /// The root file uses the supplied text, and module paths are colon-separated, so
        /// "lib:core" maps to workingDirectory/lib/core/ followed by the manifest file name. Files
        /// are overwritten one at a time, so a failure on a later module leaves the earlier ones
        /// already rewritten.
        /// </summary>
        public void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules)
        {
            string buildFile = Path.Combine(workingDirectory, Peldera.Common.Gradle.ManifestFileName);

            GenerateFallbackTemplate(buildFile, fileContent);

            foreach (var module in modules)
            {
                buildFile = Path.Combine(new List<string> { workingDirectory }
                    .Concat(module.Split(':'))
                    .Concat(new List<string> { Peldera.Common.Gradle.ManifestFileName }).ToArray());

                fileContent = GetFileContent(buildFile);

                GenerateFallbackTemplate(buildFile, fileContent);
            }
        }

        private string GetFileContent(string buildFile)
        {
            // ReadAllLines drops the original line endings, so the parser always sees
            // '\n'-separated text.
            var lines = File.ReadAllLines(buildFile);
            return String.Join('\n', lines);
        }

        private string ReadCommonFallbackTemplate()
        {
            // Read again on every call, giving each file a fresh template with unfilled
            // placeholders.
            using (Stream stream = new EmbeddedResourceKey<NamespaceProvider>("Resources.CommonTemplate.gradle").OpenResourceStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Top-level nodes are checked in order: exact "dependencies", then names containing "ext",
        /// then "def", then "apply plugin:". The first match wins, and any other node, including
        /// buildscript or plugins blocks, is left out of the output.
        /// </summary>
        private void GenerateFallbackTemplate(string buildFile, string fileContent)
        {
            fileContent = _dependenciesCleaner.CleanBrackets(fileContent);
            GradleNode root = _parserService.Parse(fileContent);
            List<string> inputDependencies = new List<string>();
            List<string> inputExtVars = new List<string>();
            List<string> inputDefVars = new List<string>();
            List<string> inputApplyPlugins = new List<string>();
            string newFileContent = ReadCommonFallbackTemplate();

            foreach (GradleNode nestedNode in root.Children)
            {
                if (nestedNode.Name == "dependencies")
                {
                    ExtractDependencies(nestedNode, inputDependencies);
                }
                else if (nestedNode.Name.Contains("ext"))
                {
                    ExtractExtVariables(nestedNode, inputExtVars);
                }
                else if (nestedNode.Name.Contains("def"))
                {
                    // Def lines are copied without indentation and also feed the variable table
                    // below.
                    inputDefVars.Add(nestedNode.Name);
                }
                else if (nestedNode.Name.Contains("apply plugin:"))
                {
                    inputApplyPlugins.Add(nestedNode.Name);
                }
            }

            // Example: the ext line "    sdk = 28" and the def line "def lib = 'a:b'" give keys
            // "sdk" and "lib".
            var variablesPair = GenerateVariablesPairs(inputExtVars, inputDefVars);

            var filteredDependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(inputDependencies, variablesPair);

            newFileContent = ReplaceRootPlaceholders(inputApplyPlugins, filteredDependencies, inputDefVars, inputExtVars, newFileContent);
            // No buildscript block is read here, so the template's inner placeholders are removed.
            foreach (string placeholder in new[] { "@innerDependencies", "@innerDefinitions", "@innerVariables" })
                newFileContent = Replace(newFileContent, placeholder, Enumerable.Empty<string>());

            File.WriteAllText(buildFile, newFileContent);
        }

        /// <summary>
        /// Each child becomes one line at the current prefix. A child with children of its own is
        /// followed by "{", its children one tab deeper, and "}".
        /// </summary>
        private void ExtractDependencies(GradleNode node, ICollection<string> dependencies, string prefix = "    ")
        {
            foreach (GradleNode nestedNode in node.Children)
            {
                dependencies.Add(prefix + nestedNode.Name);

                if (nestedNode.Children.Any())
                {
                    dependencies.Add(prefix + "{");
                    ExtractDependencies(nestedNode, dependencies, DefaultTab + prefix);
                    dependencies.Add(prefix + "}");
                }
            }
        }

        private void ExtractExtVariables(GradleNode node, ICollection<string> extVars, string prefix = "    ")
        {
            // A leaf such as "ext.minSdk = 21" becomes "    minSdk = 21", while a block such as
            // "ext { ... }" emits its inner lines instead.
            if (node.Children.Count == 0)
            {
                string value = node.Name.Replace("ext.", string.Empty);

                extVars.Add(prefix + value);

                return;
            }

            foreach (GradleNode nestedNode in node.Children)
            {
                extVars.Add(prefix + nestedNode.Name);

                if (nestedNode.Children.Any())
                {
                    extVars.Add(prefix + "{");
                    ExtractExtVariables(nestedNode, extVars, DefaultTab + prefix);
                    extVars.Add(prefix + "}");
                }
            }
        }

        private IDictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars, IEnumerable<string> defVars)
        {
            Dictionary<string, string> variablesPair = new Dictionary<string, string>();

            List<string> nestedVariables = new List<string>();
            nestedVariables.AddRange(extVars);
            nestedVariables.AddRange(defVars);

            foreach (string nestedVariable in nestedVariables)
            {
                // Only lines with exactly one '=' are recorded; a repeated variable name keeps
                // the last value.
                var variable = nestedVariable.Split('=');

                if (variable.Length == 2)
                {
                    if (variable[0].Trim().Contains("def "))
                    {
                        variable[0] = variable[0].Replace("def ", string.Empty);
                    }

                    variablesPair[variable[0].Trim()] = variable[1].Trim();
                }
            }

            return variablesPair;
        }

        private string Replace(string content, string oldValue, IEnumerable<string> stringsList)
        {
            // An empty list yields an empty string, which simply erases the placeholder.
            return content.Replace(oldValue, String.Join('\n', stringsList));
        }

        private string ReplaceRootPlaceholders(IEnumerable<string> applyPlugins, IEnumerable<string> dependencies,
            IEnumerable<string> defVars, IEnumerable<string> extVars, string newFileContent)
        {
            // @applyPlugin lines keep their parsed text with no added indentation.
            newFileContent = Replace(newFileContent, "@applyPlugin", applyPlugins);
            newFileContent = Replace(newFileContent, "@dependencies", dependencies);
            newFileContent = Replace(newFileContent, "@definitions", defVars);
            newFileContent = Replace(newFileContent, "@variables", extVars);

            return newFileContent;
        }
    }
}
