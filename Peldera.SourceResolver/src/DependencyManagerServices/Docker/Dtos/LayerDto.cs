/*
 * Holds one manifest layer's blobSum, set through the JsonConstructor because the property has no
 * setter. Equality and hashing use only BlobSum, which is what lets LayerDownloaderService's
 * Distinct() skip repeated layers.
 */
using Newtonsoft.Json;
using System;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos
{
    internal sealed class LayerDto : IEquatable<LayerDto>
    {
        [JsonProperty("blobSum")]
        public string BlobSum { get; }

        [JsonConstructor]
        public LayerDto(string blobSum)
        {
            BlobSum = blobSum;
        }

        public bool Equals(LayerDto other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return BlobSum == other.BlobSum;
        }

        public override bool Equals(object obj) =>
            ReferenceEquals(this, obj) || obj is LayerDto dto && Equals(dto);

        /// <summary>
        /// A null BlobSum hashes to 0, and two such layers compare equal.
        /// </summary>
        public override int GetHashCode() => BlobSum is null ? 0 : BlobSum.GetHashCode();
    }
}
