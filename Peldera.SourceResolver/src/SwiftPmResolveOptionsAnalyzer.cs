/*
 * Picks Swift package manifests out of the scanned file list and assigns resolve options only to
 * those whose text contains a swift-tools-version marker comment. Each manifest whose file name
 * matches the expected name, ignoring case, is read in full. A manifest without the marker gets no
 * entry in the returned configuration.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Model;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class SwiftPmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        /// <summary>
        /// The lookahead finds the marker and ".*" then takes the rest of that line, so any match
        /// starts at the marker and is never empty.
        /// </summary>
        private const string PackagePattern = @"(?=(// swift-tools-version:)).*";
        private static readonly Regex RegexPackage = new Regex(PackagePattern, RegexOptions.Multiline | RegexOptions.Compiled);

        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments clientScanArguments)
        {
            var resolveOptions = new DependencyResolutionConfiguration();

            foreach (string item in GetManifests(relativeFilePaths))
            {
                using var sr = File.OpenText(Path.Combine(baseDirectory, item));
                string input = sr.ReadToEnd();
                sr.Close();

                // A length above zero means the marker occurs somewhere in the file. With
                // Multiline it may sit on any line, not only the first.
                if (RegexPackage.Match(input).Length > 0)
                {
                    // The entry is keyed by the relative path, while the options carry the full
                    // path built from the base directory.
                    resolveOptions.FileResolveConfigurations.Add(item, new ResolvingConfiguration { ResolveOptions = new SwiftPmResolveOptions(Path.Combine(baseDirectory, item)) });
                }
            }

            return resolveOptions;
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Peldera.Common.SwiftPm.ManifestFileName));
        }
    }
}
