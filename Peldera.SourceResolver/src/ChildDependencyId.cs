/*
 * Identifies a dependency by a required name and version, with value equality so instances can key
 * dictionaries and sets. Both parts are rejected up front when null or whitespace, so Equals can
 * call Name.Equals without a null check.
 */
using Peldera.Infra;
using System;

namespace Peldera.SourceResolver
{
    public sealed class ChildDependencyId
    {
        public string Name { get; }
        public string Version { get; }

        public ChildDependencyId(string name, string version)
        {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);

            Name = name;
            Version = version;
        }

        /// <summary>
        /// Comparison is ordinal and case-sensitive, so "Foo" and "foo" are different ids.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is ChildDependencyId dependencyId && Name.Equals(dependencyId.Name) &&
            string.Equals(Version, dependencyId.Version);

        public override int GetHashCode() => HashCode.Combine(Name, Version);

        /// <summary>
        /// Name "lib" with version "1.0" renders as "lib:1.0".
        /// </summary>
        public override string ToString() => this.Name + ":" + this.Version;
    }
}
