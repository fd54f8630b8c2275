/*
 * Identifies a resolved dependency by name, version and node Guid, and all three take part in
 * equality and hashing, so the same name and version under two node ids are different ids. The
 * text form is only name:version.
 */
using System;
using Peldera.Infra;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    public sealed class ResolvedDependencyId
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public Guid NodeId { get; }

        /// <summary>
        /// This constructor will be used by Json Deserializer.
        /// </summary>
        [JsonConstructor]
        public ResolvedDependencyId(string name, string version, Guid nodeId = new Guid())
        {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);

            Name = name;
            Version = version;
            // Guid.Empty, which is also the default, is swapped for a fresh random Guid, so two
            // ids for version 1.0 of the same name built this way never compare equal.
            NodeId = nodeId == Guid.Empty ? Guid.NewGuid() : nodeId;
        }

        /// <summary>
        /// Unlike the other constructor, this keeps the given Guid exactly as passed, Guid.Empty
        /// included.
        /// </summary>
        public ResolvedDependencyId(Guid nodeId, string name, string version)
        {
            Ensure.NotNull(nameof(nodeId), nodeId);
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);

            Name = name;
            NodeId = nodeId;
            Version = version;
        }

        /// <summary>
        /// Name and Version are compared ordinally and case-sensitively.
        /// </summary>
        public bool Equals(ResolvedDependencyId other) =>
            Name.Equals(other.Name) && string.Equals(Version, other.Version) && NodeId.Equals(other.NodeId);

        public override bool Equals(object obj) => obj is ResolvedDependencyId other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(NodeId, Name, Version);

        /// <summary>
        /// Leaves out NodeId, so two unequal ids can print the same text.
        /// </summary>
        public override string ToString() => Name + ":" + Version;
    }
}
