using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Reader for tar files
    /// </summary>
    [PublicAPI]
    public sealed class TarReader : IDisposable
    {
        private readonly TarInputStream _archive;
        private readonly GZipInputStream _gzipStream;
        private readonly List<MemoryStream> _openEntries;

        /// <summary>
        /// Initializes a new instance of the <see cref="TarReader"/> class.
        /// </summary>
        /// <param name="stream">The stream of the archive</param>
        /// <param name="gzFormat">Whether or not the archive is gz</param>
        public TarReader([NotNull] Stream stream, bool gzFormat = false)
        {
            Ensure.NotNull(nameof(stream), stream);

            _openEntries = new List<MemoryStream>();

            // gzFormat must match the stream; a plain tar read as gzip fails when the header is
            // read.
            if (gzFormat)
            {
                _gzipStream = new GZipInputStream(stream);
                _archive = new TarInputStream(_gzipStream);
            }
            else
            {
                _archive = new TarInputStream(stream);
            }
        }

        /// <summary>
        /// Reads an archive and searches for matched files
        /// </summary>
        /// <param name="expression">The expression to match against files names</param>
        /// <returns>MemoryStreams of the matched files</returns>
        [PublicAPI, CanBeNull]
        public IReadOnlyCollection<(string fileName, MemoryStream stream)> ReadMatchedFilesAsStream([NotNull] Func<string, bool> expression)
        {
            var matchedStreams = new List<(string, MemoryStream)>();

            try
            {
                var entry = _archive.GetNextEntry();
                // Reading also stops at the first entry whose name is empty or whitespace, so
                // entries after it are never seen.
                while (entry != null && !entry.Name.IsNullOrWhitespace())
                {
                    if (expression(entry.Name))
                    {
                        // Contents are copied now because the tar stream only reads forward; the
                        // current entry can only be read before GetNextEntry moves on.
                        var tarArchiveEntryMemoryStream = GetEntryStream(entry);
                        matchedStreams.Add((entry.Name, tarArchiveEntryMemoryStream));
                    }

                    entry = _archive.GetNextEntry();
                }
            }
            catch (TarException e)
            {
                // Tar parse errors are rethrown as InvalidDataException, with the original kept as
                // the inner exception.
                throw new InvalidDataException("Could not enumerate the entries", e);
            }

            return matchedStreams;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _archive?.Dispose();
            _gzipStream?.Dispose();
            // The returned streams belong to this reader and are disposed with it, so callers must
            // not use them after Dispose.
            _openEntries?.ForEach(entry => entry?.Dispose());
        }

        private MemoryStream GetEntryStream(TarEntry entry)
        {
            var memoryStream = new MemoryStream();

            _openEntries.Add(memoryStream);

            _archive.CopyEntryContents(memoryStream);

            // Rewound so callers read from the start rather than from the end where the copy left
            // it.
            memoryStream.Position = 0;

            return memoryStream;
        }
    }
}
