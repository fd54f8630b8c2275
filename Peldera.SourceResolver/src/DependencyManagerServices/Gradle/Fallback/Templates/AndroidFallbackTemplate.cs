/*
 * Rewrites Gradle build files by parsing their current text and placing the parts it keeps into an
 * embedded Android template. ApplyTemplate handles the root build file from the supplied text,
 * then reads and rewrites one build file per module path. For each file, GenerateFallbackTemplate
 * sorts the parsed top-level nodes into plugin, apply-plugin, dependency, ext and def lines.
 * ExtractBuildScript fills the template's inner placeholders from a buildscript block.
 * Dependencies are filtered by the cleaner against the collected variables, and leftover inner
 * placeholders are erased before the file is overwritten.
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
    public sealed class AndroidFallbackTemplate : IFallbackTemplate
    {
        /// <summary>
        /// One indentation step, added once per nesting level: root dependency lines start at 4
        /// spaces and the contents of their closures at 8.
        /// </summary>
        private const string DefaultTab = "    ";

        private readonly IGradleParserService _parserService;
        private readonly DependenciesCleaner _dependenciesCleaner;

        public AndroidFallbackTemplate(IGradleParserService parserService, DependenciesCleaner dependenciesCleaner)
        {
            _parserService = parserService;
            _dependenciesCleaner = dependenciesCleaner;
        }

        /// <summary>
        /// The root file always uses fileContent as given, while each module file is read from
        /// disk; a module path such as "app:core" becomes workingDirectory/app/core/ followed by
        /// the manifest file name. Files are rewritten in place one after another, so a missing
        /// module file throws after the earlier files have already been overwritten.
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
            // ReadAllLines drops the original line endings, and joining with '\n' means the parser
            // always sees LF-separated text.
            var lines = File.ReadAllLines(buildFile);
            return String.Join('\n', lines);
        }

        /// <summary>
        /// The embedded template is read again on every call, so each rewritten file starts from a
        /// fresh copy with all placeholders present.
        /// </summary>
        private string ReadAndroidFallbackTemplate()
        {
            using (Stream stream = new EmbeddedResourceKey<NamespaceProvider>("Resources.AndroidTemplate.gradle").OpenResourceStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Collects root-level pieces into separate lists, builds a variable table from buildscript
        /// ext, root ext and root def lines, then fills the root placeholders and clears leftover
        /// inner ones. The buildscript block is processed as soon as it is met and writes straight
        /// into the template text; a second buildscript block finds those placeholders already
        /// replaced and adds nothing.
        /// </summary>
        private void GenerateFallbackTemplate(string buildFile, string fileContent)
        {
            GradleNode root = _parserService.Parse(fileContent);
            List<string> inputDependencies = new List<string>();
            List<string> inputExtVars = new List<string>();
            List<string> inputDefVars = new List<string>();
            List<string> inputPlugins = new List<string>();
            List<string> inputApplyPlugins = new List<string>();
            // Ext lines from inside buildscript feed only the variable table used for root
            // dependencies. They are not written at root level, because ExtractBuildScript already
            // places them in the inner section.
            List<string> buildScriptExtVars = new List<string>();
            string newFileContent = ReadAndroidFallbackTemplate();

            foreach (GradleNode nestedNode in root.Children)
            {
                switch (nestedNode.Name)
                {
                    case "buildscript":
                        newFileContent = ExtractBuildScript(nestedNode, newFileContent);
                        // This is the same selection ExtractBuildScript uses for ext children; the
                        // prefix differs, but it is trimmed away when the pairs are built.
                        foreach (GradleNode child in nestedNode.Children.Where(c => c.Name != "dependencies" && c.Name.Contains("ext")))
                        {
                            ExtractExtVariables(child, buildScriptExtVars);
                        }

                        // continue skips the def, apply-plugin and plugins checks below; only
                        // nodes that reach break fall through to them.
                        continue;
                    case "dependencies":
                        ExtractDependencies(nestedNode, inputDependencies);
                        continue;
                    default:
                        // The "ext" test runs before the "def" test below, so a node whose name
                        // contains both, such as "def extra = 1", is treated as an ext entry.
                        if (nestedNode.Name.Contains("ext"))
                        {
                            ExtractExtVariables(nestedNode, inputExtVars);
                            continue;
                        }

                        break;
                }

                if (nestedNode.Name.Contains("def"))
                {
                    // Root def lines are kept without indentation, unlike buildscript def lines,
                    // which get one tab.
                    inputDefVars.Add(nestedNode.Name);
                }
                else if (nestedNode.Name.Contains("apply plugin:"))
                {
                    inputApplyPlugins.Add(nestedNode.Name);
                }
                else if (nestedNode.Name.Contains("plugins"))
                {
                    ExtractPlugins(nestedNode, inputPlugins);
                }
            }

            var variablesPair = GenerateVariablesPairs(buildScriptExtVars.Concat(inputExtVars), inputDefVars);
            // Dependencies whose variables are not defined in this file's ext or def entries, or in
            // buildscript's ext, are dropped, so the rewritten file does not reference unknown names.
            var filteredDependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(inputDependencies, variablesPair);

            // This runs after ExtractBuildScript, so the inner placeholders are already filled
            // when the root ones are set. RemoveInnerPlaceHolders therefore only changes files
            // that had no buildscript block.
            newFileContent = ReplaceRootPlaceholders(inputPlugins, inputApplyPlugins, filteredDependencies, inputDefVars, inputExtVars, newFileContent);
            newFileContent = RemoveInnerPlaceHolders(newFileContent);

            File.WriteAllText(buildFile, newFileContent);
        }

        private string ExtractBuildScript(GradleNode node, string newFileContent)
        {
            // Two tabs, so these entries sit one level deeper than root-level entries.
            string innerPrefix = "        ";

            List<string> dependencies = new List<string>();
            List<string> extVars = new List<string>();
            List<string> defVars = new List<string>();

            foreach (GradleNode nestedNode in node.Children)
            {
                if (nestedNode.Name == "dependencies")
                {
                    ExtractDependencies(nestedNode, dependencies, innerPrefix);
                }
                else if (nestedNode.Name.Contains("ext"))
                {
                    ExtractExtVariables(nestedNode, extVars, innerPrefix);
                }
                else if (nestedNode.Name.Contains("def"))
                {
                    defVars.Add(DefaultTab + nestedNode.Name);
                }
            }

            var variablesPair = GenerateVariablesPairs(extVars, defVars);

            var filteredDependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(dependencies, variablesPair);

            newFileContent = ReplaceInnerPlaceholders(filteredDependencies, defVars, extVars, newFileContent);
            return newFileContent;
        }

        /// <summary>
        /// Flattens a node's children into indented lines and wraps each child's own children in
        /// braces one tab deeper. For a child "implementation('g:a:1')" holding "exclude group:
        /// 'x'", the output is "    implementation('g:a:1')", "    {", "        exclude group:
        /// 'x'", "    }".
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

        /// <summary>
        /// A node without children is a single assignment such as "ext.kotlin_version = '1.3'",
        /// which becomes "    kotlin_version = '1.3'". A block node instead emits each child line,
        /// with nested blocks braced one tab deeper.
        /// </summary>
        private void ExtractExtVariables(GradleNode node, ICollection<string> extVars, string prefix = "    ")
        {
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

        /// <summary>
        /// Same flattening as ExtractDependencies, applied to a plugins block.
        /// </summary>
        private void ExtractPlugins(GradleNode node, ICollection<string> plugins, string prefix = "    ")
        {
            foreach (GradleNode nestedNode in node.Children)
            {
                plugins.Add(prefix + nestedNode.Name);

                if (nestedNode.Children.Any())
                {
                    plugins.Add(prefix + "{");
                    ExtractPlugins(nestedNode, plugins, DefaultTab + prefix);
                    plugins.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// Only lines with exactly one '=' become pairs; "a = b == c" or lines without '=' are
        /// skipped. A repeated name keeps the last value.
        /// </summary>
        private IDictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars, IEnumerable<string> defVars)
        {
            Dictionary<string, string> variablesPair = new Dictionary<string, string>();

            List<string> nestedVariables = new List<string>();
            nestedVariables.AddRange(extVars);
            nestedVariables.AddRange(defVars);

            foreach (string nestedVariable in nestedVariables)
            {
                // Example: "    kotlin_version = '1.3'" gives key "kotlin_version" and value
                // "'1.3'" after trimming, so the indentation added during extraction does not
                // affect lookups.
                var variable = nestedVariable.Split('=');

                if (variable.Length == 2)
                {
                    // As in the common template, "def " is removed from the key, so a def line
                    // gives the key "x".
                    if (variable[0].Trim().Contains("def "))
                    {
                        variable[0] = variable[0].Replace("def ", string.Empty);
                    }

                    variablesPair[variable[0].Trim()] = variable[1].Trim();
                }
            }

            return variablesPair;
        }

        /// <summary>
        /// Joins the lines with '\n' and inserts them at every occurrence of the placeholder; an
        /// empty list simply erases it.
        /// </summary>
        private string Replace(string content, string oldValue, IEnumerable<string> stringsList)
        {
            return content.Replace(oldValue, String.Join('\n', stringsList));
        }

        private string ReplaceRootPlaceholders(IEnumerable<string> plugins, IEnumerable<string> applyPlugins, IEnumerable<string> dependencies,
            IEnumerable<string> defVars, IEnumerable<string> extVars, string newFileContent)
        {
            newFileContent = Replace(newFileContent, "@plugins", plugins);
            newFileContent = Replace(newFileContent, "@applyPlugin", applyPlugins);
            newFileContent = Replace(newFileContent, "@dependencies", dependencies);
            newFileContent = Replace(newFileContent, "@definitions", defVars);
            newFileContent = Replace(newFileContent, "@variables", extVars);

            return newFileContent;
        }

        private string ReplaceInnerPlaceholders(IEnumerable<string> innerDependencies, IEnumerable<string> innerDefVars,
            IEnumerable<string> innerExtVars, string newFileContent)
        {
            newFileContent = Replace(newFileContent, "@innerDependencies", innerDependencies);
            newFileContent = Replace(newFileContent, "@innerDefinitions", innerDefVars);
            newFileContent = Replace(newFileContent, "@innerVariables", innerExtVars);

            return newFileContent;
        }

        private string RemoveInnerPlaceHolders(string newFileContent)
        {
            newFileContent = newFileContent.Replace("@innerDependencies", string.Empty);
            newFileContent = newFileContent.Replace("@innerDefinitions", string.Empty);
            newFileContent = newFileContent.Replace("@innerVariables", string.Empty);

            return newFileContent;
        }
    }
}
