using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Writer for zip archive
    /// </summary>
    public sealed class ZipWriter
    {
        /// <summary>
        /// Compresses the specified files to a memory stream.
        /// </summary>
        /// <param name="files">The files to save to the archive.</param>
        /// <param name="rootDirectory">Root directory for archive's files</param>
        [PublicAPI, NotNull]
        public MemoryStream Compress([NotNull] IReadOnlyCollection<string> files, [NotNull]string rootDirectory)
        {
            var zipStream = new MemoryStream();
            // leaveOpen is true so disposing the archive writes the central directory but keeps
            // zipStream usable.
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    var fileContent = File.ReadAllBytes(file);
                    // Entry names are made relative to rootDirectory, so files outside it are
                    // named by whatever GetRelativeFilePath returns.
                    var entry = archive.CreateEntry(DirectoryUtils.GetRelativeFilePath(file, rootDirectory));
                    using (var entryStream = entry.Open())
                    {
                        entryStream.Write(fileContent);
                        entryStream.Flush();
                    }
                }

            }

            // Rewound to position 0 once the directory is written when the using block ends;
            // the caller owns the stream.
            zipStream.Position = 0;
            return zipStream;
        }
    }
}
