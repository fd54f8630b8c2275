using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Collects the pip options that requirement lines carry (index URLs, find-links locations,
    /// trusted hosts, --no-index) and hands them back as a shell fragment for pip install. A later
    /// index URL replaces an earlier one, as in pip; the other options accumulate.
    /// </summary>
    public sealed class PipExtraArgumentsProvider : IPipExtraArgumentsProvider
    {
        private const string IndexUrlOption = "--index-url";
        private const string IndexUrlShortOption = "-i";
        private const string ExtraIndexUrlOption = "--extra-index-url";
        private const string FindLinksOption = "--find-links";
        private const string FindLinksShortOption = "-f";
        private const string TrustedHostOption = "--trusted-host";
        private const string NoIndexOption = "--no-index";

        /// <summary>
        /// Tokens of a requirement line: quoted strings or runs of non-space characters.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex("\"[^\"]*\"|'[^']*'|\\S+", RegexOptions.Compiled);

        /// <summary>
        /// The environment variable references that pip expands in requirement files.
        /// </summary>
        private static readonly Regex EnvironmentVariablePattern = new Regex(@"\$\{[A-Z0-9_]+\}", RegexOptions.Compiled);

        private readonly List<string> _extraIndexUrls = new List<string>();
        private readonly List<string> _findLinks = new List<string>();
        private readonly List<string> _trustedHosts = new List<string>();
        private bool _noIndex;

        /// <summary>
        /// The last index URL given, or null when none was given.
        /// </summary>
        public string IndexUrl { get; private set; }

        /// <summary>
        /// The extra index URLs given, separated by spaces, or null when none was given.
        /// </summary>
        public string ExtraIndexUrl => _extraIndexUrls.Count == 0 ? null : string.Join(" ", _extraIndexUrls);

        public void UpdateArguments(string requirementLine)
        {
            if (string.IsNullOrWhiteSpace(requirementLine))
            {
                return;
            }

            var tokens = TokenPattern.Matches(requirementLine).Select(match => Unquote(match.Value)).ToList();
            for (var index = 0; index < tokens.Count; index++)
            {
                string value;
                if (TryReadOption(tokens, ref index, IndexUrlOption, IndexUrlShortOption, out value))
                {
                    IndexUrl = value;
                }
                else if (TryReadOption(tokens, ref index, ExtraIndexUrlOption, null, out value))
                {
                    AddDistinct(_extraIndexUrls, value);
                }
                else if (TryReadOption(tokens, ref index, FindLinksOption, FindLinksShortOption, out value))
                {
                    AddDistinct(_findLinks, value);
                }
                else if (TryReadOption(tokens, ref index, TrustedHostOption, null, out value))
                {
                    AddDistinct(_trustedHosts, value);
                }
                else if (tokens[index] == NoIndexOption)
                {
                    _noIndex = true;
                }
            }
        }

        /// <summary>
        /// Options in pip's own spelling, each value quoted for the shell; empty when nothing was
        /// collected.
        /// </summary>
        public string GetArguments()
        {
            var arguments = new List<string>();
            if (!string.IsNullOrEmpty(IndexUrl))
            {
                arguments.Add($"{IndexUrlOption} {QuoteForShell(IndexUrl)}");
            }

            arguments.AddRange(_extraIndexUrls.Select(url => $"{ExtraIndexUrlOption} {QuoteForShell(url)}"));
            arguments.AddRange(_findLinks.Select(location => $"{FindLinksOption} {QuoteForShell(location)}"));
            arguments.AddRange(_trustedHosts.Select(host => $"{TrustedHostOption} {QuoteForShell(host)}"));
            if (_noIndex)
            {
                arguments.Add(NoIndexOption);
            }

            return string.Join(" ", arguments);
        }

        /// <summary>
        /// Reads "--option value", "--option=value", "-x value" or "-xvalue" at the index, moving
        /// the index past a separate value.
        /// </summary>
        private static bool TryReadOption(IReadOnlyList<string> tokens, ref int index, string longName, string shortName,
            out string value)
        {
            value = null;
            var token = tokens[index];
            if (token == longName || (shortName != null && token == shortName))
            {
                if (index + 1 >= tokens.Count)
                {
                    return false;
                }

                index++;
                value = tokens[index];
            }
            else if (token.StartsWith(longName + "=", StringComparison.Ordinal))
            {
                value = token.Substring(longName.Length + 1);
            }
            else if (shortName != null && !token.StartsWith("--", StringComparison.Ordinal) &&
                     token.StartsWith(shortName, StringComparison.Ordinal))
            {
                value = token.Substring(shortName.Length).TrimStart('=');
            }

            return !string.IsNullOrEmpty(value);
        }

        private static void AddDistinct(List<string> values, string value)
        {
            if (!values.Contains(value))
            {
                values.Add(value);
            }
        }

        private static string Unquote(string token)
        {
            var isQuoted = token.Length >= 2 &&
                           ((token[0] == '"' && token[^1] == '"') || (token[0] == '\'' && token[^1] == '\''));
            return isQuoted ? token.Substring(1, token.Length - 2) : token;
        }

        /// <summary>
        /// Quotes a value for bash so that nothing in it is interpreted, except the ${NAME}
        /// references that pip itself would expand in a requirements file; those are left to the
        /// shell, so credentials never appear in the logged command.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            var quoted = new StringBuilder();
            var position = 0;
            foreach (Match reference in EnvironmentVariablePattern.Matches(value))
            {
                AppendLiteral(quoted, value.Substring(position, reference.Index - position));
                quoted.Append('"').Append(reference.Value).Append('"');
                position = reference.Index + reference.Length;
            }

            AppendLiteral(quoted, value.Substring(position));
            return quoted.Length == 0 ? "''" : quoted.ToString();
        }

        private static void AppendLiteral(StringBuilder quoted, string literal)
        {
            if (literal.Length > 0)
            {
                quoted.Append('\'').Append(literal.Replace("'", "'\\''")).Append('\'');
            }
        }
    }
}
