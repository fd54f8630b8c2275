/*
 * Turns a comma-separated list of wildcard patterns into case-insensitive, anchored regexes and
 * tests file paths against them. Each pattern is trimmed and regex-escaped, then * becomes .* and
 * ? becomes a single dot, so "*.min.js" becomes ^.*\.min\.js$. Pattern sets can be merged with
 * AppendPatterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;

using Newtonsoft.Json;


namespace Peldera.SourceResolver
{
    public sealed class ScanFilePattern
    {
        private const string PatternSeparator = ",";

        /// <summary>
        /// A mutable list that AppendPatterns adds to in place.
        /// </summary>
        public List<Regex> Patterns { get; }

        public ScanFilePattern()
        {
            this.Patterns = new List<Regex>();
        }

        public ScanFilePattern(string filePatterns)
        {
            Ensure.NotNull(nameof(filePatterns), filePatterns);

            this.Patterns = ParseInputPatterns(filePatterns);
        }

        public void AppendPatterns(ScanFilePattern scanFilePattern)
        {
            Ensure.NotNull(nameof(scanFilePattern), scanFilePattern);

            // Adds the other instance's Regex objects to this list and leaves that instance
            // unchanged.
            this.Patterns.AddRange(scanFilePattern.Patterns);
        }

        public bool IsMatchingAnyPattern(string fullFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(fullFilePath), fullFilePath);

            // A path matches when any pattern matches either the whole path or only its file name,
            // so the pattern "debug.log" matches "src/debug.log" through the file name.
            return this.Patterns.Any(c => c.IsMatch(fullFilePath)) ||
                this.Patterns.Any(c => c.IsMatch(System.IO.Path.GetFileName(fullFilePath)));
        }

        private static Regex ConvertFilePatternToRegex(string filePattern)
        {
            var regexStringFormat = @"^" + Regex.Escape(filePattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            // Singleline lets the .* produced from * also match newline characters.
            return new Regex(regexStringFormat, // starts with, ends with
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static List<Regex> ParseInputPatterns(string filePatterns)
        {
            if (filePatterns.IsNullOrWhitespace()) return new List<Regex>();

            // Split keeps empty entries, so "a," adds a second pattern, ^$, which matches only an
            // empty string.
            return filePatterns.Split(PatternSeparator)
                .Select(ConvertFilePatternToRegex)
                .ToList();
        }
    }
}
