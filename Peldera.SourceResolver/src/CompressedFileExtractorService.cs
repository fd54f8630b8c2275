/*
 * Unpacks archives found under a project folder, then unpacks archives inside those results, down
 * to a configured depth. ExtractArchives picks the depth and the extension list, taking scan
 * arguments first and resolution configuration second. It passes them to
 * ExtractArchivesRecursively, which lists files, extracts each match into a folder beside its
 * archive and recurses into that folder with depth minus one. The returned list holds only folders
 * that did not exist before extraction began, so a caller can remove them without touching folders
 * that were already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver
{
    public sealed class CompressedFileExtractorService : ICompressedFileExtractor
    {
        private readonly IScanArguments _scanArguments;
        private readonly ScanConfiguration.IResolutionConfiguration _resolutionConfiguration;
        private readonly IFileExtractor _fileExtractor;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public CompressedFileExtractorService(IScanArguments scanArguments,
            ScanConfiguration.IResolutionConfiguration resolutionConfiguration, IFileExtractor fileExtractor,
            IFileSystem fileSystem, IExtendedLogger logger)
        {
            _scanArguments = scanArguments;
            _resolutionConfiguration = resolutionConfiguration;
            _fileExtractor = fileExtractor;
            _fileSystem = fileSystem;
            _logger = logger;
        }


        public ICollection<string> ExtractArchives(string projectPath)
        {
            // The scan argument wins when set; null falls back to the configured value, and the
            // same holds for extensions below.
            var depth = _scanArguments.ExtractDepth ?? _resolutionConfiguration.ExtractDepth;
            var extensions = _scanArguments.ExtractArchives ?? ParseEnvVariables(_resolutionConfiguration.ExtractArchives);
            _logger.Debug($"Configured extensions: {String.Join(',', extensions)}");
            _logger.Debug($"Configured depth: {depth}");
            return ExtractArchivesRecursively(projectPath, depth, extensions);
        }

        /// <summary>
        /// Splits a comma list and trims each entry, so "zip, jar" gives "zip" and "jar"; entries
        /// carry no leading dot because ArchivesToExtract adds it.
        /// </summary>
        private static IEnumerable<string> ParseEnvVariables(string extensions)
        {
            return extensions.Split(',').Select(x => x.Trim());
        }


        private ICollection<string> ExtractArchivesRecursively(string path, int depth,
            IEnumerable<string> archivesExtensions)
        {
            var extractedPaths = new List<string>();
            // Depth 1 extracts only archives found in the project; depth 2 also extracts archives
            // found inside those; zero or a negative depth extracts nothing.
            if (depth <= 0)
            {
                return extractedPaths;
            }

            // Lists every file under path once, before extracting, so archives unpacked in this
            // call are only looked at by the recursive call with one level less of depth.
            var filesInPath = _fileSystem.EnumerateFiles(path, "*", System.IO.SearchOption.AllDirectories).ToList();
            foreach (var archive in ArchivesToExtract(archivesExtensions, filesInPath))
            {
                // The target folder sits beside the archive and drops only the last extension:
                // /p/lib/a.zip goes to /p/lib/a, and x.tar.gz goes to x.tar.
                var extractedDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(archive) ?? string.Empty,
                    System.IO.Path.GetFileNameWithoutExtension(archive));
                var extractedDirAlreadyExists = _fileSystem.DirectoryExists(extractedDir);
                try
                {
                    _logger.Debug("Extracting: " + archive);
                    // A folder that already existed is never listed, so it is never handed back
                    // for removal.
                    if (!extractedDirAlreadyExists)
                    {
                        extractedPaths.Add(extractedDir);
                        _logger.Debug("Scheduling folder removal for " + extractedDir);
                    }
                    else
                    {
                        _logger.Debug($"{extractedDir} already exists folder removal will be skipped");
                    }
                    _fileExtractor.ExtractZip(archive, extractedDir);
                    var recursivelyExtractedPaths = ExtractArchivesRecursively(extractedDir, depth - 1, archivesExtensions).ToList();
                    extractedPaths = extractedPaths.Concat(recursivelyExtractedPaths).ToList();
                }
                catch (Exception exception)
                {
                    // The folder was added to the list before extraction and stays there; on
                    // failure a folder this call created is deleted, and nested results from this
                    // archive are not added.
                    _logger.Error("Could not extract from file: " + archive, exception);
                    if (_fileSystem.DirectoryExists(extractedDir)
                        && !extractedDirAlreadyExists)
                    {
                        _fileSystem.DeleteDirectory(extractedDir, true);
                    }
                }
            }

            return extractedPaths;
        }

        /// <summary>
        /// Yields matches grouped by extension in the order the extensions were given; matching
        /// ignores case, and a file whose name ends with two configured extensions is yielded once
        /// per extension.
        /// </summary>
        private static IEnumerable<string> ArchivesToExtract(IEnumerable<string> archivesExtensions,
            IEnumerable<string> filesInPath)
        {
            return archivesExtensions.SelectMany(archiveExtensions =>
                filesInPath.Where(s => s.EndsWith("." + archiveExtensions, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}
