/*
 * Filters dependency lines by the variables they reference, and can strip braces from '${name}'
 * references. A line is kept when it has no '$', or when the first variable it names is a key of
 * the supplied dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates
{
    public sealed class DependenciesCleaner
    {
        /// <summary>
        /// Captures the text after '$' or '${' up to the first quote or '}'. '"a:b:$coreVersion"'
        /// gives 'coreVersion', and '${kotlin_version}' gives 'kotlin_version'.
        /// </summary>
        private const string DependencyVariablePattern = @"\$\{?(?<var>.*?)[\'\""\}]";
        private const string DependencyVariableWithBracketsPattern = @"\$\{(?<var>.*?)\}";

        public IEnumerable<string> RemoveDependenciesWithUndefinedVariables(IEnumerable<string> dependencies, IDictionary<string, string> variables)
        {
            // Lines without '$' keep their order and come first; kept lines with variables are
            // appended after them.
            var dependenciesHasVars = dependencies.Where(l => l.Contains("$")).ToList();
            var cleanedDependencies = dependencies.Where(l => !l.Contains("$")).ToList();

            foreach (var dependency in dependenciesHasVars)
            {
                var variableGroup = Regex.Match(dependency, DependencyVariablePattern).Groups["var"];
                var variableName = variableGroup.Success ? variableGroup.Value : string.Empty;
                if (variables.ContainsKey(variableName))
                {
                    cleanedDependencies.Add(dependency);
                }
            }

            // Commas are trimmed from both ends of the final line only, so '    "a:b:1",' ends as
            // '    "a:b:1"'.
            if (cleanedDependencies.Count() > 0)
            {
                var last = cleanedDependencies.Count() - 1;
                cleanedDependencies[last] = cleanedDependencies[last].Trim(',');
            }

            return cleanedDependencies;
        }

        /// <summary>
        /// Turns each '${name}' into '$name'.
        /// </summary>
        public string CleanBrackets(string fileContent) => Regex.Replace(fileContent, DependencyVariableWithBracketsPattern, m => RemoveBrackets(m.Value));

        private string RemoveBrackets(string text)
        {
            var brackets = new[] { '{', '}' };
            foreach (var b in brackets)
            {
                text = text.Replace(b.ToString(), string.Empty);
            }
            return text;
        }
    }
}
