/*
 * Immutable name and version pair with value equality. Two instances are equal when both strings
 * match by ordinal comparison, and the hash combines the same two fields, so equal pairs collide
 * in sets and dictionaries. ToString keeps the name's case, unlike DistributionExtractor's
 * lowercased format.
 */
using System;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos
{
    public sealed class DistributionDto : IEquatable<DistributionDto>
    {
        public string Name { get; }
        public string Version { get; }

        public DistributionDto(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public bool Equals(DistributionDto other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Name == other.Name && Version == other.Version;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact runtime type, so only another DistributionDto can compare equal.
            if (obj.GetType() != GetType())
                return false;

            return Equals((DistributionDto) obj);
        }

        public override int GetHashCode() => HashCode.Combine(Name, Version);

        public override string ToString() => Name + ":" + Version;
    }
}
