using System;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for <see cref="string"/>
    /// </summary>
    [PublicAPI]
    public static class StringExtensions
    {
        /// <summary>
        /// Splits before a capital that follows a lower-case letter or digit, and before the last
        /// capital of a run of capitals that a lower-case letter follows ("HTTPRequest" gives "HTTP", "Request").
        /// </summary>
        private static readonly Regex CamelCaseBoundary =
            new Regex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);

        /// <summary>
        /// Indicates whether the string is null or empty.
        /// </summary>
        [Pure, ContractAnnotation("value:null => true")]
        public static bool IsNullOrEmpty([CanBeNull] this string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// Indicates whether the string is null, empty or made only of white-space characters.
        /// </summary>
        [Pure, ContractAnnotation("value:null => true")]
        public static bool IsNullOrWhitespace([CanBeNull] this string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Compares two strings ordinally, ignoring case. Two nulls are equal.
        /// </summary>
        [Pure]
        public static bool EqualsIgnoreCase([CanBeNull] this string value, [CanBeNull] string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Converts a camel-case or pascal-case name to lower-case words joined by underscores,
        /// for example "GeneralMetricData" to "general_metric_data".
        /// </summary>
        /// <param name="value">The name to convert</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null</exception>
        [Pure, NotNull]
        public static string ConvertCamelCaseToUnderscore([NotNull] this string value)
        {
            Ensure.NotNull(nameof(value), value);

            return CamelCaseBoundary.Replace(value, "_").ToLowerInvariant();
        }
    }
}
