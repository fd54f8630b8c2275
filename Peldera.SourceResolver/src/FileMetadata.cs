/*
 * Describes one file by relative path, size and fingerprints, all fixed after construction. Only
 * the path is checked, so a null fingerprint collection is stored as given.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Newtonsoft.Json;


namespace Peldera.SourceResolver
{
    public sealed class FileMetadata
    {
        [JsonConstructor]
        public FileMetadata(string relativePath, long size, IReadOnlyCollection<Fingerprint> fingerprints)
        {
            Ensure.NotNullOrWhitespace(nameof(relativePath), relativePath);

            this.Fingerprints = fingerprints;
            this.RelativePath = relativePath;
            this.Size = size;
        }

        public string RelativePath { get; }

        public long Size { get; }

        public IReadOnlyCollection<Fingerprint> Fingerprints { get; }
    }
}
