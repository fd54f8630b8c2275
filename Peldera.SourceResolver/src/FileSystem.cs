/*
 * Wraps file, folder and tar operations for the resolver behind IFileSystem, reporting problems
 * through the injected logger. DeleteDirectory, DeleteFile, MoveFile, DecompressStream and
 * RestoreContent catch their own exceptions and log them, while the argument checks and the
 * remaining methods let errors through. GetFileFromTar reads a text file out of a tar archive. It
 * follows link entries by calling itself with a counter, using ResolveLinkTarget to turn each link
 * into another entry key, and returns an empty string whenever the archive, the entry or the link
 * chain fails.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using SharpCompress.Archives.Tar;
using SharpCompress.Common.Tar;

namespace Peldera.SourceResolver
{
    public sealed class FileSystem : IFileSystem
    {
        private readonly IExtendedLogger _logger;

        public FileSystem(IExtendedLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// A missing file gives an empty string and a warning instead of an exception.
        /// </summary>
        public string ReadFile(string filePath)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            if (!File.Exists(filePath))
            {
                _logger.Warning($"The file {filePath} was not found!");
                return string.Empty;
            }
            using var sr = new StreamReader(filePath);
            return sr.ReadToEnd();
        }
        
        /// <summary>
        /// Disposing the reader also disposes the stream passed in, so tar entry streams are closed
        /// here.
        /// </summary>
        private string ReadFile(Stream fileStream)
        {
            using var sr = new StreamReader(fileStream);
            return sr.ReadToEnd();
        }

        public void WriteFile(string filePath, string fileContent)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            Ensure.NotNullOrEmpty(nameof(fileContent), fileContent);
            // Directory is null only for a path with no parent folder. Creating the parent first
            // lets File.WriteAllText succeed for a new nested path, and Create does nothing when
            // the folder already exists.
            var folderPath = new FileInfo(filePath).Directory;
            folderPath?.Create();
            File.WriteAllText(filePath, fileContent);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Only subdirectories of path are deleted; files directly in path and path itself stay.
        /// With recursive false a non-empty subdirectory fails and is logged.
        /// </summary>
        public void DeleteDirectory(string path, bool recursive = false)
        {
            // GetDirectories lists only the first level and runs outside the try, so a missing
            // path is not caught and logged here.
            var subdirectoryEntries = Directory.GetDirectories(path);
            foreach (var subdirectory in subdirectoryEntries)
            {
                try
                {
                    Directory.Delete(subdirectory, recursive);
                }
                catch (System.Exception e)
                {
                    _logger.Error($"Failed to delete {subdirectory}", e);
                }
            }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (System.Exception e)
            {
                _logger.Error($"Failed to delete the file {filePath} due to an error", e);
            }
        }

        public void MoveFile(string originFilePath, string destFilePath)
        {
            try
            {
                // This overload does not overwrite, so an existing destination ends up in the
                // logged error and the source file stays where it was.
                File.Move(originFilePath, destFilePath);
            }
            catch (System.Exception e)
            {
                _logger.Error($"Failed to move the file from {originFilePath} to {destFilePath} due to an error", e);
            }
        }

        public async Task DecompressStream(Stream stream, string filePath)
        {
            Ensure.NotNull(nameof(stream), stream);
            try
            {
                // File.Create truncates any existing file. If decompression fails, an empty or
                // partial file is left at filePath.
                await using var fileStream = File.Create(filePath);
                // isStreamOwner true closes the input stream when decompression ends.
                ICSharpCode.SharpZipLib.GZip.GZip.Decompress(stream, fileStream, isStreamOwner: true);
            }
            catch (System.Exception e)
            {
                _logger.Error($"Failed to decompress stream to {filePath} due to an error", e);
            }
        }

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOptions)
        {
            return Directory.EnumerateFiles(path, searchPattern, searchOptions);
        }

        /// <summary>
        /// Null or empty content deletes the file instead of writing an empty one.
        /// </summary>
        public void RestoreContent(string filePath, string fileContent)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            try
            {
                if (string.IsNullOrEmpty(fileContent))
                {
                    // DeleteFile logs its own errors, and File.Delete does not throw for an absent
                    // file, so empty content for a missing path does nothing.
                    DeleteFile(filePath);
                    return;
                }
                using var sw = File.CreateText(filePath);
                sw.Write(fileContent);
                sw.Close();
            }
            catch (System.Exception e)
            {
                _logger.Error($"Failed to restore original content to {filePath} due to an error", e);
            }
        }

        /// <summary>
        /// The public entry starts the followed-link count at zero.
        /// </summary>
        public string GetFileFromTar(string tarPath, string relativeFilePath) => GetFileFromTar(tarPath, relativeFilePath, 0);

        private string GetFileFromTar(string tarPath, string relativeFilePath, int followedLinks)
        {
            if (!TarArchive.IsTarFile(tarPath))
            {
                _logger.Error($"{tarPath} is not a tar file.");
                return string.Empty;
            }
            
            // Tar entry keys have no leading "./" or slash, so these are stripped before
            // comparing; the comparison is case-sensitive.
            relativeFilePath = relativeFilePath.TrimStart('.', '/', '\\');

            using var tarArchive = TarArchive.Open(tarPath);
            
            // Entries are matched through their ToString text. When several entries match, the
            // first one wins.
            var tarArchiveEntry = tarArchive.Entries.FirstOrDefault(x => 
                !x.IsDirectory && x.ToString().Equals(relativeFilePath));

            if (tarArchiveEntry is null)
            {
                _logger.Debug($"{relativeFilePath} was not found in {tarPath}.");
                return string.Empty;    
            }

            if (string.IsNullOrEmpty(tarArchiveEntry.LinkTarget))
            {
                return ReadFile(tarArchiveEntry.OpenEntryStream());
            }

            // A link entry is followed by reading its target from the same archive, a relative
            // target resolved against the link's own folder; after 40 links (a loop) the file
            // counts as missing.
            if (followedLinks == 40)
            {
                _logger.Debug($"Too many links while reading {relativeFilePath} from {tarPath}.");
                return string.Empty;
            }

            // Each hop opens the archive again through recursion and adds one to the counter, so a
            // chain of 40 links is followed and the 41st link counts as missing.
            return GetFileFromTar(tarPath, ResolveLinkTarget(tarArchiveEntry.Key, tarArchiveEntry.LinkTarget), followedLinks + 1);
        }

        /// <summary>
        /// Builds the archive key a link points to. For example, key "usr/lib/a.so" with target
        /// "../share/b" combines to "usr/lib/../share/b", and the segments usr, lib, pop, share, b
        /// give "usr/share/b".
        /// </summary>
        private static string ResolveLinkTarget(string entryKey, string linkTarget)
        {
            var slash = entryKey.LastIndexOf('/');
            // An absolute target such as "/etc/x" is used as it stands. Its empty first segment is
            // dropped later, which gives "etc/x". A key without a slash also takes the target
            // unchanged.
            var combined = linkTarget.StartsWith("/") || slash < 0
                ? linkTarget
                : entryKey.Substring(0, slash + 1) + linkTarget;
            var segments = new List<string>();
            foreach (var part in combined.Split('/', '\\'))
            {
                if (part == "..")
                {
                    // ".." at the top level is ignored, so a target cannot climb above the archive
                    // root.
                    if (segments.Count > 0)
                    {
                        segments.RemoveAt(segments.Count - 1);
                    }
                }
                else if (part.Length > 0 && part != ".")
                {
                    segments.Add(part);
                }
            }
            return string.Join("/", segments);
        }
    }
}
