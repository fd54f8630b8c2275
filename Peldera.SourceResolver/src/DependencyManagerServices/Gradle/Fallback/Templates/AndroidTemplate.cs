/*
 * Rewrites the root build file and each listed module's build file from an embedded Android
 * template. Each file's text is parsed into a GradleNode tree, and its top-level nodes are sorted
 * into plugins, 'apply plugin:' lines, ext and def variables, and dependencies. These lists
 * replace '@' placeholders in a fresh copy of the template, and the file is then overwritten. A
 * buildscript block is handled first by ExtractBuildScript, which fills the '@inner' placeholders,
 * and any left over are cleared. DependenciesCleaner drops dependency lines that reference an
 * undefined variable.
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
    public sealed class AndroidTemplate : IFallbackTemplate
    {
        /// <summary>
        /// One indent level; each nesting depth in the generated lines adds another.
        /// </summary>
        private const string DefaultTab = "    ";

        private readonly IGradleParserService _parserService;

        private readonly DependenciesCleaner _dependenciesCleaner;

        public AndroidTemplate(IGradleParserService parserService, DependenciesCleaner dependenciesCleaner)
        {
            _parserService = parserService;
            _dependenciesCleaner = dependenciesCleaner;
        }

        public void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules)
        {
            var buildFile = Path.Combine(workingDirectory, Common.Gradle.ManifestFileName);
            // The root file is rewritten from the text the caller already read; module files are
            // read in the loop below.
            GenerateFallbackTemplate(buildFile, fileContent);

            foreach (var module in modules)
            {
                var buildFilePath = new List<string> { workingDirectory };
                // A module path such as 'libs:network' maps to
                // <workingDirectory>/libs/network/<manifest file name>.
                buildFilePath.AddRange(module.Split(':'));
                buildFilePath.Add(Common.Gradle.ManifestFileName);

                buildFile = Path.Combine(buildFilePath.ToArray());
                fileContent = GetFileContent(buildFile);
                GenerateFallbackTemplate(buildFile, fileContent);
            }
        }

        private string GetFileContent(string buildFile)
        {
            var fileContentArray = File.ReadAllLines(buildFile);
            return string.Join('\n', fileContentArray);
        }

        private string ReadAndroidFallbackTemplate()
        {
            // The resource key is built from NamespaceProvider's type and the resource name. The
            // stream and reader are disposed once the whole template has been read.
            using (var stream = EmbeddedResourceKey.Create<NamespaceProvider>("Resources.AndroidTemplate.gradle").OpenResourceStream())
            using (var sr = new StreamReader(stream))
            {
                return sr.ReadToEnd();
            }
        }

        private void GenerateFallbackTemplate(string buildFile, string fileContent)
        {
            var gradleNode = _parserService.Parse(fileContent);

            var defaultDependencies = new List<string>();
            var extVars = new List<string>();
            var defVars = new List<string>();
            var applyPlugins = new List<string>();
            var plugins = new List<string>();
            var buildScriptExtVars = new List<string>();

            // A fresh copy of the template is read for every file, so each file starts with all
            // placeholders in place.
            var newFileContent = ReadAndroidFallbackTemplate();

            foreach (var node in gradleNode.Children)
            {
                switch (node.Name)
                {
                    case "buildscript":
                        newFileContent = ExtractBuildScript(node, newFileContent);
                        // These buildscript ext values feed only the variable lookup below;
                        // ExtractBuildScript has already written them into the inner placeholders.
                        foreach (var child in node.Children.Where(c => c.Name != "dependencies" && c.Name.Contains("ext")))
                            ExtractExtVariables(node: child, extVars: buildScriptExtVars, prefix: DefaultTab);
                        break;

                    case "dependencies":
                        // Nested blocks inside dependencies are flattened into lines with their
                        // own brace lines; see ExtractDependencies.
                        ExtractDependencies(node: node, dependencies: defaultDependencies, prefix: DefaultTab);
                        break;

                    default:
                        // The tests are substring checks run in order. 'def extraVersion = 1'
                        // counts as ext because it contains 'ext', and 'apply plugin:' is checked
                        // before 'plugins'. A def line keeps only its own text, without any block
                        // children. Nodes that match nothing, such as an android or repositories
                        // block, are not copied.
                        if (node.Name.Contains("ext"))
                            ExtractExtVariables(node: node, extVars: extVars, prefix: DefaultTab);
                        else if (node.Name.Contains("def"))
                            defVars.Add(node.Name);
                        else if (node.Name.Contains("apply plugin:"))
                            applyPlugins.Add(node.Name);
                        else if (node.Name.Contains("plugins"))
                            ExtractPlugins(node: node, plugins: plugins, prefix: DefaultTab);
                        break;
                }
            }

            // Ext variables defined inside buildscript are project properties, so they are also
            // included here, before the root ones that may set them again; its def variables stay
            // local to it.
            var variables = GenerateVariablesPairs(buildScriptExtVars.Concat(extVars), defVars);
            // Lines whose '$' reference names none of these variables are dropped, and lines with
            // references move after the rest; see DependenciesCleaner.
            var dependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(defaultDependencies, variables);

            // Root placeholders are filled after the inner ones. No placeholder name is part of
            // another, so '@dependencies' never matches inside '@innerDependencies'.
            newFileContent = ReplaceRootPlaceholders(plugins, applyPlugins, dependencies, defVars, extVars, newFileContent);
            newFileContent = RemoveInnerPlaceHolders(newFileContent);

            // The build file is overwritten in place with the generated text.
            File.WriteAllText(buildFile, newFileContent);
        }

        private string ExtractBuildScript(GradleNode node, string newFileContent)
        {
            // Inside buildscript, dependency and ext lines are indented two levels and def lines
            // one level.
            const string prefix = DefaultTab + DefaultTab;
            var defaultDependencies = new List<string>();
            var extVars = new List<string>();
            var defVars = new List<string>();

            foreach (var child in node.Children)
            {
                // Only a child named exactly 'dependencies' is a dependency block. Ext and def are
                // substring tests, checked in that order, as at the root.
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

            // The lookup here uses only the buildscript's own variables. The four-space prefix on
            // def lines is trimmed off in GenerateVariablesPairs.
            var variables = GenerateVariablesPairs(extVars, defVars);
            var dependencies = _dependenciesCleaner.RemoveDependenciesWithUndefinedVariables(defaultDependencies, variables);
            newFileContent = ReplaceInnerPlaceholders(dependencies, defVars, extVars, newFileContent);

            return newFileContent;
        }

        /// <summary>
        /// Writes each child of the block as a prefixed line; the block's own name is not written.
        /// A child with its own children is followed by '{', then its children one level deeper,
        /// then '}'. Example with a four-space prefix: child 'implementation("a:b:1")' holding
        /// 'exclude group: "x"' gives '    implementation("a:b:1")', '    {', '        exclude
        /// group: "x"', '    }'.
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
        /// A leaf such as 'ext.kotlinVersion = "1"' becomes 'kotlinVersion = "1"', and every 'ext.'
        /// in the line is removed. A block such as 'ext { a = 1 }' yields its children, nested as
        /// in ExtractDependencies, without the 'ext' line.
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
        /// Uses the same flattening as ExtractDependencies: the plugins block's children become
        /// prefixed lines, and the block's own name is dropped.
        /// </summary>
        private void ExtractPlugins(in GradleNode node, in ICollection<string> plugins, in string prefix = DefaultTab)
        {
            var children = node.Children;

            foreach (var child in children)
            {
                var name = child.Name;
                plugins.Add(prefix + name);
                if (child.Children.Any())
                {
                    plugins.Add(prefix + "{");
                    ExtractPlugins(node: child, plugins: plugins, prefix: DefaultTab + prefix);
                    plugins.Add(prefix + "}");
                }
            }
        }

        /// <summary>
        /// Only entries with exactly one '=' become pairs; values that contain '=' are ignored.
        /// Nested ext lines such as "{" are skipped. A repeated name keeps the last value.
        /// </summary>
        private IDictionary<string, string> GenerateVariablesPairs(IEnumerable<string> extVars, IEnumerable<string> defVars)
        {
            var variables = new Dictionary<string, string>();
            var list = new List<string>();

            // Ext entries are added before def entries, so a def with the same name as an ext
            // entry sets the final value.
            list.AddRange(extVars);
            list.AddRange(defVars);

            foreach (var element in list)
            {
                // For example, '    def compileSdk = 33' splits into '    def compileSdk ' and '
                // 33', giving key 'compileSdk' and value '33'. Quotes around a value are kept.
                var pair = element.Split('=');
                if (pair.Length == 2)
                {
                    // Def keys drop their "def " prefix here, so they match a "$name"
                    // reference, as in the generic template.
                    var key = pair[0].Trim();
                    if (key.StartsWith("def "))
                        key = key.Substring(4).Trim();
                    variables[key] = pair[1].Trim();
                }
            }

            return variables;
        }

        /// <summary>
        /// Every occurrence is replaced with the list joined by '\n'; an empty list removes the
        /// placeholder.
        /// </summary>
        private string Replace(string content, string oldValue, IEnumerable<string> stringsList) => content.Replace(oldValue, string.Join<string>('\n', stringsList));

        private string ReplaceRootPlaceholders(IEnumerable<string> plugins, IEnumerable<string> applyPlugins, IEnumerable<string> dependencies, IEnumerable<string> defVars, IEnumerable<string> extVars, string newFileContent)
        {
            newFileContent = Replace(newFileContent, "@plugins", plugins);
            newFileContent = Replace(newFileContent, "@applyPlugin", applyPlugins);
            newFileContent = Replace(newFileContent, "@dependencies", dependencies);
            newFileContent = Replace(newFileContent, "@definitions", defVars);
            return Replace(newFileContent, "@variables", extVars);
        }

        private string ReplaceInnerPlaceholders(IEnumerable<string> innerDependencies, IEnumerable<string> innerDefVars, IEnumerable<string> innerExtVars, string newFileContent)
        {
            newFileContent = Replace(newFileContent, "@innerDependencies", innerDependencies);
            newFileContent = Replace(newFileContent, "@innerDefinitions", innerDefVars);
            return Replace(newFileContent, "@innerVariables", innerExtVars);
        }

        /// <summary>
        /// Clears the inner placeholders that ExtractBuildScript did not fill because the file had
        /// no buildscript block.
        /// </summary>
        private string RemoveInnerPlaceHolders(string newFileContent)
        {
            newFileContent = newFileContent.Replace("@innerDependencies", string.Empty);
            newFileContent = newFileContent.Replace("@innerDefinitions", string.Empty);
            return newFileContent.Replace("@innerVariables", string.Empty);
        }
    }
}
