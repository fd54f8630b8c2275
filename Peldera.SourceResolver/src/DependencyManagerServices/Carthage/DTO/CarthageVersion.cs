/*
 * Parses and compares Carthage version strings made of two to four numeric parts and an optional
 * pre-release suffix. The string constructor, Parse and TryParse all go through one regex.
 * Initialize splits the match into a System.Version and the suffix parts, and ToString joins them
 * back in the same order. CompareTo orders by the numeric version, then the tag, the modifier and
 * the pre-release numbers. Equals means CompareTo returns zero, so tags that differ only in case
 * are equal.
 */
using System;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO
{
    public sealed class CarthageVersion : ICloneable, IComparable, IComparable<CarthageVersion>, IEquatable<CarthageVersion>
    {
        /// <summary>
        /// Major and minor are required; build and revision are optional. The suffix is a '-' or
        /// '+', a run of letters, an optional '.', and an optional number with an optional second
        /// part. For example, "1.2.3-beta.4" gives version 1.2.3, modifier '-', tag "beta",
        /// separator "." and pre-release major 4. Neither "1" nor "1.2-4" matches.
        /// </summary>
        private static readonly Regex VersionMatcher = new(pattern: "^(?<version>(?<major>\\d+)(\\.(?<minor>\\d+)(\\.(?<build>\\d+)(\\.(?<revision>\\d+))?)?))((?<pr_modifier>[-+])(?<pr_tag>[a-zA-Z]+)(?<pr_number_separator>\\.)?(?<prerelease>(?<pr_major>\\d+)(\\.(?<pr_minor>\\d+))?)?)?$",
                                                         options: RegexOptions.Compiled);

        public CarthageVersion(string input)
        {
            Initialize(input);
        }

        /// <summary>
        /// Copies the main version through Clone, so the new instance does not share its Version
        /// object with the source.
        /// </summary>
        public CarthageVersion(ICloneable main,
                               char? preReleaseModifier,
                               string preReleaseTag,
                               string preReleaseNumberSeparator,
                               int? preReleaseMajor,
                               int? preReleaseMinor)
        {
            MainVersion = main.Clone() as Version;
            PreReleaseTag = preReleaseTag.Clone() as string;

            PreReleaseModifier = preReleaseModifier;
            PreReleaseNumberSeparator = preReleaseNumberSeparator;

            PreReleaseMajor = preReleaseMajor;
            PreReleaseMinor = preReleaseMinor;
        }

        private Version MainVersion { get; set; }

        private int? PreReleaseMajor { get; set; }

        private int? PreReleaseMinor { get; set; }

        private string PreReleaseTag { get; set; }

        private char? PreReleaseModifier { get; set; }

        private string PreReleaseNumberSeparator { get; set; }

        private void Initialize(string input)
        {
            var match = VersionMatcher.Match(input);
            if (!match.Success)
            {
                throw new InvalidOperationException("Input is not a valid Carthage version descriptor");
            }

            // Mandatory components for any version declared in Carthage
            var mainVersionWhole = match.Groups["version"].Value;
            // A component too large for int makes this line, or int.Parse below, throw
            // OverflowException.
            MainVersion = new Version(mainVersionWhole);

            if (match.Groups["pr_modifier"].Success)
            {
                var modifierString = match.Groups["pr_modifier"].Value;
                PreReleaseModifier = modifierString[0];
            }

            // These components will appear only when the above prerelease component appears
            PreReleaseTag = match.Groups["pr_tag"].Value;
            PreReleaseNumberSeparator = match.Groups["pr_number_separator"].Value;

            if (match.Groups["pr_major"].Success)
            {
                PreReleaseMajor = int.Parse(match.Groups["pr_major"].Value);
            }

            if (match.Groups["pr_minor"].Success)
            {
                PreReleaseMinor = int.Parse(match.Groups["pr_minor"].Value);
            }
        }

        public object Clone()
        {
            return new CarthageVersion(main: MainVersion,
                                       preReleaseModifier: PreReleaseModifier,
                                       preReleaseTag: PreReleaseTag,
                                       preReleaseNumberSeparator: PreReleaseNumberSeparator,
                                       preReleaseMajor: PreReleaseMajor,
                                       preReleaseMinor: PreReleaseMinor);
        }

        public int CompareTo(object obj)
        {
            // The same instance compares equal. Any object that is not a CarthageVersion, null
            // included, makes this version sort first.
            if (obj == (object) this)
            {
                return 0;
            }

            if (!(obj is CarthageVersion otherVersion))
            {
                return -1;
            }

            return CompareTo(other: otherVersion);
        }

        public int CompareTo(CarthageVersion other)
        {
            var mainVersionCompare = MainVersion.CompareTo(value: other.MainVersion);
            if (mainVersionCompare != 0)
            {
                return mainVersionCompare;
            }

            // An absent tag is empty and sorts before any real tag, so 1.2.3 precedes 1.2.3-beta.
            // "Beta" and "beta" tie.
            var prereleaseTagCompare = string.Compare(strA: PreReleaseTag,
                                                      strB: other.PreReleaseTag,
                                                      comparisonType: StringComparison.OrdinalIgnoreCase);
            if (prereleaseTagCompare != 0)
            {
                return prereleaseTagCompare;
            }

            // Char.CompareTo receives the other modifier boxed and compares by character code. It
            // returns a positive value when only this version has a modifier. The step is skipped
            // when this version has none.
            var prereleaseModifierCompare = PreReleaseModifier?.CompareTo(value: other.PreReleaseModifier);
            if (prereleaseModifierCompare is not null and not 0)
            {
                return prereleaseModifierCompare.Value;
            }

            Func<CarthageVersion, int?>[] compareFunc =
            {
                version => version.PreReleaseMajor,
                version => version.PreReleaseMinor,
            };

            // Pre-release major is checked, then minor. When both sides have the number they
            // compare numerically, so beta.3 sorts before beta.10. A number on this side only
            // makes this version later; on the other side only, earlier. When both lack it, the
            // loop moves on.
            foreach (var currentFunc in compareFunc)
            {
                var currentValue = currentFunc(arg: this);
                var otherValue = currentFunc(arg: other);

                if (currentValue is not null &&
                    otherValue is not null)
                {
                    var otherCompare = currentValue.Value.CompareTo(value: otherValue.Value);
                    if (otherCompare != 0)
                    {
                        return otherCompare;
                    }

                    continue;
                }

                if (currentValue is not null)
                {
                    return 1;
                }

                if (otherValue is not null)
                {
                    return -1;
                }
            }

            return 0;
        }

        public bool Equals(CarthageVersion other) => CompareTo(other) == 0;

        public static bool TryParse(string input,
                                    out CarthageVersion version)
        {
            if (!VersionMatcher.IsMatch(input))
            {
                version = null;
                return false;
            }

            version = new CarthageVersion(input);
            return true;
        }

        public override string ToString()
        {
            // A missing pre-release major interpolates as empty, so without a suffix this prints
            // only the main version, e.g. "1.2".
            var preReleaseNumber = PreReleaseMinor.HasValue
                ? $"{PreReleaseMajor}.{PreReleaseMinor}"
                : $"{PreReleaseMajor}";

            return $"{MainVersion}{PreReleaseModifier}{PreReleaseTag}{PreReleaseNumberSeparator}{preReleaseNumber}";
        }

        public static CarthageVersion Parse(string input) => new(input);
    }
}
