/*
 * Deletes each directory in a collection recursively, once, on the first Dispose.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace Peldera.SourceResolver
{
    public sealed class DisposableFolders : IDisposable
    {
        private readonly Disposable _folderCleaner;
        private ICollection<string> Paths { get; }

        public DisposableFolders(ICollection<string> paths, IExtendedLogger logger)
        {
            Paths = paths;
            _folderCleaner = new Disposable(() =>
            {
                // Reads the captured collection at dispose time, so paths added before Dispose are
                // included. The first failed deletion ends the loop, the remaining paths stay, and
                // Disposable logs the exception.
                foreach (var path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        new DirectoryInfo(path).Delete(true);
                    }
                }
            }, logger);
        }

        public void Dispose()
        {
            _folderCleaner.Dispose();
        }

        public override string ToString()
            => Paths.ToString();
    }
}
