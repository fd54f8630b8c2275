using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.ImageExtractor
{
    public sealed class ImageExtractor : IImageExtractor
    {
        private const string ImageNameKey = "image";
        private const string VersionKey = "version";
        private const string AliasKey = "alias";

        /// <summary>
        /// Matches FROM lines at line start, case-insensitively, with optional ":tag" and "AS
        /// alias". "FROM node:14 AS build" gives image "node", version "14", alias "build". Flags
        /// such as "--platform=..." are skipped, and a registry's "host:port/" stays in the image.
        /// </summary>
        private static readonly Regex ImageCommandRegex = new (
            @"^[#]{0}FROM\s+(--\S+\s+)*(?<image>([^\s:/]+:\d+/)?[^\s:]+)(:(?<version>[^\s]+))?(\s+AS\s+(?<alias>(.*)))?",
            RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public IEnumerable<ResolvedContainerImage> GetImageNames(string fileContent)
        {
            var resolutionResults = new List<ResolvedContainerImage>();
            foreach (Match match in ImageCommandRegex.Matches(fileContent))
            {
                var image = match.Groups[ImageNameKey].Value.Trim();
                // An untagged image is given the tag "latest".
                var version = match.Groups[VersionKey].Success ? match.Groups[VersionKey].Value.Trim() : "latest";
                var alias = match.Groups[AliasKey].Success ? match.Groups[AliasKey].Value.Trim() : string.Empty;

                resolutionResults.Add(new ResolvedContainerImage(image, version, alias));
            }

            return FilterResults(resolutionResults);
        }

        /// <summary>
        /// Drops duplicates and any stage whose image name is another stage's alias, keeping only
        /// real external images.
        /// </summary>
        private IEnumerable<ResolvedContainerImage> FilterResults(
            IEnumerable<ResolvedContainerImage> resolutionResults)
        {
            return resolutionResults
                .Distinct()
                .Where(r => resolutionResults.All(x => r.ImageName != x.Alias))
                .Select(x => new ResolvedContainerImage(x.ImageName, x.Tag, x.Alias));
        }
    }
}
