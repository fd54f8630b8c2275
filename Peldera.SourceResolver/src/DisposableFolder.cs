/*
 * Owns a directory path and deletes it recursively on Dispose through a run-once Disposable;
 * Create makes the directory and returns the same instance so it can be chained.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System;
using System.IO;

namespace Peldera.SourceResolver
{
    public sealed class DisposableFolder : IDisposable
    {
        private readonly Disposable _folderCleaner;
        private readonly IExtendedLogger _logger;

        public DisposableFolder(string path, IExtendedLogger logger)
        {
            Path = path;
            _logger = logger;
            _folderCleaner = new Disposable(DisposeFolder, logger);
        }

        public DisposableFolder Create()
        {
            Directory.CreateDirectory(Path);
            return this;
        }

        public string Path { get; }

        public void Dispose()
        {
            // If the directory is missing, the inner disposable is left unused, so a later Dispose
            // after the directory appears can still delete it.
            if (Directory.Exists(Path))
            {
                _folderCleaner.Dispose();
            }
        }

        private void DisposeFolder()
        {
            var dir = new DirectoryInfo(Path);
            try
            {
                dir.Delete(true);
            }
            catch (Exception e)
            {
                // On Windows, if the directory still exists, file attributes are reset to Normal
                // (clearing read-only) and deletion is retried once. An exception from the retry
                // reaches Disposable, which logs it.
                if (Directory.Exists(Path) && OperatingSystem.IsWindows())
                {
                    ChangeFileAttributes(dir);
                    dir.Delete(true);
                }
                else
                {
                    _logger.Error($"Failed to delete {Path}", e);
                }
            }
        }

        private void ChangeFileAttributes(DirectoryInfo dirInfo)
        {
            try
            {
                // Walks the tree recursively. An error is logged and stops the walk for that
                // directory only.
                var files = dirInfo.GetFiles();
                var subdirectories = dirInfo.GetDirectories();

                foreach (var file in files)
                {
                    file.Attributes = FileAttributes.Normal;
                }

                foreach (var subdirectory in subdirectories)
                {
                    ChangeFileAttributes(subdirectory);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to change file attributes in {Path}", e);
            }
        }

        public override string ToString()
            => Path;
    }
}
