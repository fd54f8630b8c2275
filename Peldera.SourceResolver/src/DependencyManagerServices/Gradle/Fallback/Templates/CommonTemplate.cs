/*
 * Rewrites the root build file and each listed module's build file into a generic fallback form,
 * overwriting each file in place. Each file's text has its variable braces removed and is parsed
 * into a node tree. Its top-level nodes are then sorted into dependency lines, ext lines, def
 * lines and apply-plugin lines. A buildscript block fills the template's inner placeholders first,
 * and any that remain are cleared at the end. Dependency lines that reference a variable survive
 * only if the cleaner finds that name among the pairs built from the ext and def lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Models;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Parser;
using Peldera.SourceResolver.Utils.EmbeddedResources;
using Common = Peldera.Common;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates
{
    /// <summary>
    /// Generic template. Plugins blocks are ignored and apply-plugin lines go into a single
    /// placeholder.
    /// </summary>
    public sealed class CommonTemplate : IFallbackTemplate
    {
        /// <summary>
        /// One indentation level; each nesting step in the Extract methods prepends another copy,
        /// and buildscript content starts at two levels.
        /// </summary>
        private const string DefaultTab = "    ";

        private readonly IGradleParserService _parserService;

        private readonly DependenciesCleaner _dependenciesCleaner;

        public CommonTemplate(IGradleParserService parserService, DependenciesCleaner dependenciesCleaner)
        {
            _parserService = parserService;
            _dependenciesCleaner = dependenciesCleaner;
        }

        /// <summary>
        /// The root file uses the caller's content, while module files are read from disk. A module
        /// ":lib:core" splits into "", "lib" and "core", giving workingDirectory/lib/core/manifest,
        /// since the empty segment adds nothing to Path.Combine. With no modules, only the root
        /// file is rewritten.
        /// </summary>
        public void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules)
        {
            var buildFile = Path.Combine(workingDirectory, Common.Gradle.ManifestFileName);
            GenerateFallbackTemplate(buildFile, fileContent);

            foreach (var module in modules)
            {
                var buildFilePath = new List<string> { workingDirectory };
                buildFilePath.AddRange(module.Split(':'));
                buildFilePath.Add(Common.Gradle.ManifestFileName);

                buildFile = Path.Combine(buildFilePath.ToArray());
                fileContent = GetFileContent(buildFile);
                GenerateFallbackTemplate(buildFile, fileContent);
            }
        }

        /// <summary>
        /// ReadAllLines drops both LF and CRLF endings, and joining with '\n' gives the parser the
        /// single line separator it splits on. A missing file throws here before anything is
        /// written for that module.
        /// </summary>
        private string GetFileContent(string buildFile)
        {
            var fileContentArray = File.ReadAllLines(buildFile);
            return string.Join('\n', fileContentArray);
        }

        /// <summary>
        /// A fresh copy is read for every build file, because each placeholder is consumed by
        /// string replacement on the returned text.
        /// </summary>
        private string ReadCommonFallbackTemplate()
        {
            using (var stream = EmbeddedResourceKey.Create<NamespaceProvider>("Resources.CommonTemplate.gradle").OpenResourceStream())
            using (var sr = new StreamReader(stream))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Braces are removed first, so "${x}" becomes "$x". This keeps the parser from treating
        /// the braces as blocks, and the cleaner's variable pattern then matches up to the closing
        /// quote.
        /// </summary>
        private void GenerateFallbackTemplate(string buildFile, string fileContent)
        {
            fileContent = _dependenciesCleaner.CleanBrackets(fileContent);
            var gradleNode = _parserService.Parse(fileContent);

            var defaultDependencies = new List<string>();
            var extVars = new List<string>();
            var defVars = new List<string>();
            var plugins = new List<string>();
            var buildScriptExtVars = new List<string>();

            var newFileContent = ReadCommonFallbackTemplate();

            foreach (var node in gradleNode.Children)
            {
                switch (node.Name)
                {
                    // ExtractBuildScript writes buildscript content into the inner placeholders.
                    // Its ext children are collected again here at one level only for the variable
                    // lookup, and never reach a root placeholder. A second buildscript block finds
                    // the inner placeholders already replaced, so only its ext lines have any
                    // effect.
                    case "buildscript":
                        newFileContent = ExtractBuildScript(node, newFileContent);
                        foreach (var child in node.Children.Where(c => c.Name != "dependencies" && c.Name.Contains("ext")))
                            ExtractExtVariables(node: child, extVars: buildScriptExtVars, prefix: DefaultTab);
                        break;

                    // Several top-level dependencies blocks accumulate into one list, which fills
                    // a single placeholder.
                    case "dependencies":
                        ExtractDependencies(node: node, dependencies: defaultDependencies, prefix: DefaultTab);
                        break;

                    default:
                        // The same substring precedence as the mobile template applies: "ext" wins
                        // over "def", and both win over "apply plugin:".
                        if (node.Name.Contains("ext"))
                            ExtractExtVariables(node: node, extVars: extVars, prefix: DefaultTab);
                        else if (node.Name.Contains("def"))
                            defVars.Add(node.Name);
                        else if (node.Name.Contains("apply plugin:"))
                            plugins.Add(node.Name);
                        break;
                }
            }

            // Ext variables defined inside buildscript are project properties, so they are also
            // included here, before the root ones that may set them again.
            var variables = GenerateVariablesPairs(buildScriptExtVars.Concat(extVars), defVars);
            var dependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(defaultDependencies, variables);

            // The plugins list holds the apply-plugin lines and fills the "@applyPlugin"
            // placeholder.
            newFileContent = ReplaceRootPlaceholders(plugins, dependencies, defVars, extVars, newFileContent);
            newFileContent = RemoveInnerPlaceHolders(newFileContent);

            // The original build file is replaced entirely; any top-level node that matched no
            // category is gone.
            File.WriteAllText(buildFile, newFileContent);
        }

        /// <summary>
        /// Children other than dependencies, ext or def lines are dropped. Def lines get one tab of
        /// prefix, which the later Trim removes when building pairs. For example, "def ver = '1'"
        /// yields the key "ver".
        /// </summary>
        private string ExtractBuildScript(GradleNode node, string newFileContent)
        {
            const string prefix = DefaultTab + DefaultTab;
            var defaultDependencies = new List<string>();
            var extVars = new List<string>();
            var defVars = new List<string>();

            foreach (var child in node.Children)
            {
                if (child.Name == "dependencies")
                {
                    ExtractDependencies(node: child, dependencies: defaultDependencies, prefix: prefix);
                }
                else if (child.Name.Contains("ext"))
                {
                    ExtractExtVariables(node: child, extVars: extVars, prefix: prefix);
                }
                else if (child.Name.Contains("def"))
                {
                    defVars.Add(DefaultTab + child.Name);
                }
            }

            var variables = GenerateVariablesPairs(extVars, defVars);
            var dependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(defaultDependencies, variables);
            newFileContent = ReplaceInnerPlaceholders(dependencies, defVars, extVars, newFileContent);

            return newFileContent;
        }

        /// <summary>
        /// A child "implementation('x')" with a nested "exclude group: 'y'" yields four lines: the
        /// name, "{", the exclude line one tab deeper, and "}". The brace lines contain no '$', so
        /// the cleaner always keeps them.
        /// </summary>
        private void ExtractDependencies(in GradleNode node, in ICollection<string> dependencies, in string prefix = DefaultTab)
        {
            var children = node.Children;

            foreach (var child in children)
            {
                var name = child.Name;
                dependencies.Add(prefix + name);
                if (child.Children.Any())
                {
                    dependencies.Add(prefix + "{");
                    ExtractDependencies(node: child, dependencies: dependencies, prefix: DefaultTab + prefix);
                    dependencies.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// A node "ext" with children such as "ver = '1'" adds each child name unchanged. A
        /// one-line "ext.kotlin = '1.0'" becomes "kotlin = '1.0'".
        /// </summary>
        private void ExtractExtVariables(in GradleNode node, in ICollection<string> extVars, in string prefix = DefaultTab)
        {
            if (node.Children.Count == 0)
            {
                var result = node.Name.Replace("ext.", string.Empty);
                extVars.Add(prefix + result);
                return;
            }

            var children = node.Children;
            foreach (var child in children)
            {
                var name = child.Name;
                extVars.Add(prefix + name);

                if (child.Children.Any())
                {
                    extVars.Add(prefix + "{");
                    ExtractExtVariables(node: child, extVars: extVars, prefix: DefaultTab + prefix);
                    extVars.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// Def entries are added after ext entries, so a def with the same key overwrites the ext
        /// value. Lines without '=' or with several, such as "x = a == b", produce no pair. Values
        /// keep their quotes, since the cleaner only tests whether a key exists.
        /// </summary>
        private IDictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars, IEnumerable<string> defVars)
        {
            var variables = new Dictionary<string, string>();
            var list = new List<string>();

            list.AddRange(extVars);
            list.AddRange(defVars);

            foreach (var element in list)
            {
                var pair = element.Split('=');
                if (pair.Length == 2)
                {
                    // Strips "def " so that "def ver = '1.0'" yields key "ver", matching "$ver".
                    if (pair[0].Trim().Contains("def "))
                        pair[0] = pair[0].Replace("def ", string.Empty);

                    // Trimming after the replace removes both the original padding and the space
                    // left by "def ".
                    variables[pair[0].Trim()] = pair[1].Trim();
                }
            }

            return variables;
        }

        /// <summary>
        /// Every occurrence of the placeholder is replaced. An empty list leaves an empty string,
        /// so the template line's indentation and newline remain.
        /// </summary>
        private string Replace(string content, string oldValue, IEnumerable<string> stringsList) => content.Replace(oldValue, string.Join<string>('\n', stringsList));

        private string ReplaceRootPlaceholders(IEnumerable<string> applyPlugins, IEnumerable<string> dependencies, IEnumerable<string> defVars, IEnumerable<string> extVars, string newFileContent)
        {
            newFileContent = Replace(newFileContent, "@applyPlugin", applyPlugins);
            newFileContent = Replace(newFileContent, "@dependencies", dependencies);
            newFileContent = Replace(newFileContent, "@definitions", defVars);
            newFileContent = Replace(newFileContent, "@variables", extVars);
            return newFileContent;
        }

        private string ReplaceInnerPlaceholders(IEnumerable<string> innerDependencies, IEnumerable<string> innerDefVars, IEnumerable<string> innerExtVars, string newFileContent)
        {
            newFileContent = Replace(newFileContent, "@innerDependencies", innerDependencies);
            newFileContent = Replace(newFileContent, "@innerDefinitions", innerDefVars);
            return Replace(newFileContent, "@innerVariables", innerExtVars);
        }

        /// <summary>
        /// This is a no-op when a buildscript block already consumed these placeholders. Otherwise
        /// it strips them, leaving their lines blank in the output.
        /// </summary>
        private string RemoveInnerPlaceHolders(string newFileContent)
        {
            newFileContent = newFileContent.Replace("@innerDependencies", string.Empty);
            newFileContent = newFileContent.Replace("@innerDefinitions", string.Empty);
            return newFileContent.Replace("@innerVariables", string.Empty);
        }
    }
}
