using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <inheritdoc cref="IArchiveReader"/>
    /// <summary>
    ///     Reader for an archived file
    /// </summary>
    public sealed class ZipReader : IArchiveReader
    {
        [NotNull] private readonly ZipArchive _archive;

        /// <inheritdoc />
        /// <summary>
        ///     Initializes a new instance of the <see cref="ZipReader" /> class.
        /// </summary>
        /// <param name="archiveStream">The stream of the archive</param>
        /// <exception cref="T:System.ArgumentException" />
        public ZipReader(Stream archiveStream)
        {
            Ensure.NotNull(nameof(archiveStream), archiveStream);
            // Read mode by default; with this constructor, disposing the archive also disposes
            // archiveStream.
            _archive = new ZipArchive(archiveStream);
        }

        /// <summary>
        ///     Gets all files paths from archived file
        /// </summary>
        /// <returns>all file paths that archived in the file</returns>
        [Pure]
        public IReadOnlyCollection<string> GetFilePaths() => _archive.Entries.Select(a => a.FullName).ToList();

        /// <summary>
        ///     Gets all files paths that match the pattern
        /// </summary>
        /// <returns>all file paths that match the pattern in the archived file</returns>
        [Pure]
        public IReadOnlyCollection<string> GetFilePathsByPattern(string regexPattern)
        {
            var fileNames = GetFilePaths();
            // The pattern is matched anywhere in the full path, ignoring case; anchor it with ^
            // and $ to match whole names.
            return fileNames.Where(a => Regex.IsMatch(a, regexPattern, RegexOptions.IgnoreCase)).ToList();
        }

        /// <summary>
        ///     Reads archived file as string
        /// </summary>
        /// <param name="fullFilename">The full path to the file</param>
        /// <returns>File string</returns>
        /// <exception cref="T:System.ArgumentException"><paramref name="fullFilename" /> is empty or invalid</exception>
        /// <exception cref="T:System.IO.InvalidDataException">File not found in archive</exception>
        /// <exception cref="T:System.ObjectDisposedException">
        ///     StreamReader is currently in use by a previous read operation.
        /// </exception>
        /// <exception cref="T:System.ArgumentNullException">An unknown error has occurred.</exception>
        public async Task<Maybe<string>> ReadFileAsStringAsync(string fullFilename)
        {
            var streamFile = ReadFileAsStream(fullFilename);
            // The entry stream is read to the end; a missing entry gives None without opening
            // anything.
            return await streamFile.MapAsync(async _ => await _.ToStringAsync());
        }

        /// <summary>
        ///     Read file from archived file.
        ///     Make sure to use this method in async and use the stream properly.
        /// </summary>
        /// <param name="fullFilename">the full path to the file</param>
        /// <returns>A stream of the file in the archive</returns>
        /// <example>
        ///     <code>
        /// string fileText;
        /// using (var stream = ReadFileAsStream("foo.txt"))
        /// {
        ///     // Using blocking call
        ///     using (var streamReader = new StreamReader(stream))
        ///         fileText = streamReader.ReadToEnd();
        ///     
        ///     // Using asynchronous call
        ///     using (var streamReader = new StreamReader(stream))
        ///         fileText = await streamReader.ReadToEndAsync();
        /// }
        /// </code>
        /// </example>
        /// <exception cref="T:System.ArgumentException"><paramref name="fullFilename" /> is empty or invalid</exception>
        public Maybe<Stream> ReadFileAsStream(string fullFilename)
        {
            Ensure.NotNullOrWhitespace(nameof(fullFilename), fullFilename);

            // GetEntry returns null for a missing name, which becomes None; a lookup with an exact
            // path is case-sensitive.
            var entry = _archive.GetEntry(fullFilename).ToMaybe();
            // The caller owns the opened entry stream and must dispose it before the archive is
            // disposed.
            return entry.Map(_ => _.Open());
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            _archive?.Dispose();
        }
    }
}
