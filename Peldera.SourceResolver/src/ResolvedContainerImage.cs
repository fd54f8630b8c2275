/*
 * Represents a container image by name, tag and optional alias, plus a settable distribution and
 * list of installed packages. Equality and hashing use only name and tag, so images that differ
 * only in alias, distribution or packages count as the same, for example in a HashSet or Distinct.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver
{
    public sealed class ResolvedContainerImage : IEquatable<ResolvedContainerImage>
    {
        [JsonConstructor]
        public ResolvedContainerImage(string imageName, string tag, string alias = null)
        {
            this.ImageName = imageName;
            this.Tag = tag;
            // A null alias becomes an empty string, so Alias is never null.
            this.Alias = alias ?? string.Empty;
        }

        public string ImageName { get; }

        public string Tag { get; }

        public string Alias { get; }

        /// <summary>
        /// "name:version" of the image's distribution; empty when none was found.
        /// </summary>
        public string Distribution { get; set; }

        /// <summary>
        /// The OS packages installed in the image.
        /// </summary>
        public IEnumerable<SystemPackageDto> Packages { get; set; }

        public bool Equals(ResolvedContainerImage other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Ordinal, case-sensitive comparison: "nginx" and "NGINX" with the same tag are
            // different images.
            return ImageName == other.ImageName && Tag == other.Tag;
        }

        /// <summary>
        /// Returns true for the same reference before the type test, and false for null or any
        /// other type.
        /// </summary>
        public override bool Equals(object obj) => ReferenceEquals(this, obj) ? true : obj is ResolvedContainerImage dependencyId && Equals(dependencyId);

        /// <summary>
        /// Hashes the same two fields Equals compares, so equal images always share a hash code.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(ImageName, Tag);
    }
}
