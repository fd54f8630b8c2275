using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Reads the files of an archive
    /// </summary>
    [PublicAPI]
    public interface IArchiveReader : IDisposable
    {
        /// <summary>
        /// Gets the paths of all files in the archive.
        /// </summary>
        [NotNull]
        IReadOnlyCollection<string> GetFilePaths();

        /// <summary>
        /// Gets the paths of the files in the archive that match a regular expression.
        /// </summary>
        /// <param name="regexPattern">The regular expression to match the paths against</param>
        [NotNull]
        IReadOnlyCollection<string> GetFilePathsByPattern([NotNull] string regexPattern);

        /// <summary>
        /// Reads a file of the archive as a string.
        /// </summary>
        /// <param name="fullFilename">The full path of the file in the archive</param>
        /// <returns>The content of the file, or none if the archive has no such file</returns>
        [NotNull]
        Task<Maybe<string>> ReadFileAsStringAsync([NotNull] string fullFilename);

        /// <summary>
        /// Opens a file of the archive as a stream. The caller disposes the stream.
        /// </summary>
        /// <param name="fullFilename">The full path of the file in the archive</param>
        /// <returns>The stream of the file, or none if the archive has no such file</returns>
        Maybe<Stream> ReadFileAsStream([NotNull] string fullFilename);
    }
}
