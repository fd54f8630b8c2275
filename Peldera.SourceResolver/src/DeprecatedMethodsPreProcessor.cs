/*
 * Rewrites the deprecated "<<" task shorthand into an explicit doLast block, and leaves text
 * without that shorthand untouched.
 */
using Peldera.Infra;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver
{
    public sealed class DeprecatedMethodsPreProcessor : IPreProcessor
    {
        private readonly Regex _preprocessorRegexTask;
        /// <summary>
        /// Balancing groups: each { pushes n and each } pops it, and (?(n)(?!)) fails unless every
        /// inner brace is closed, so inner holds the whole nested body.
        /// </summary>
        private const string Pattern = @"<<\s*\{(?<inner>(?>[^{}]+|\{(?<n>)|}(?<-n>))*(?(n)(?!)))}";

        public DeprecatedMethodsPreProcessor()
        {
            _preprocessorRegexTask = new Regex(Pattern, RegexOptions.Multiline | RegexOptions.Compiled);
        }

        public string PreProcess(string fileContent)
        {
            if (!fileContent.IsNullOrEmpty() && _preprocessorRegexTask.IsMatch(fileContent))
            {
                // Example: task hello << { println 'x' } becomes task hello { doLast{ println 'x'
                // }}.
                string replacement = "{ doLast{${inner}}}";
                fileContent = _preprocessorRegexTask.Replace(fileContent, replacement);
            }

            return fileContent;
        }
    }
}
