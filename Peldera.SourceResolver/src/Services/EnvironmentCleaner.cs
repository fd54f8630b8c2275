/*
 * Reference-counts pending work per directory path and deletes the directory once the last user
 * releases it. Schedule adds one to a path's count and Clean takes one away. Only when the count
 * reaches zero is the directory removed recursively. Each Clean needs an earlier Schedule for the
 * same path.
 */
using System;
using System.Collections.Concurrent;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Services
{
    public sealed class EnvironmentCleaner : IEnvironmentCleaner
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;
        private readonly ConcurrentDictionary<string, int> _scheduledScans;

        public EnvironmentCleaner(IFileSystem fileSystem, IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _scheduledScans = new ConcurrentDictionary<string, int>();
        }

        public void Schedule(string path)
        {
            lock (_scheduledScans)
            {
                _scheduledScans.AddOrUpdate(path, AddValue, UpdateValue);
            }
        }

        public void Clean(string path)
        {
            lock (_scheduledScans)
            {
                // Calling Clean on a path that was never scheduled throws
                // InvalidOperationException from the add factory, so no entry is inserted.
                _scheduledScans.AddOrUpdate(path, _ => throw new InvalidOperationException($"AddValue cannot be called by {nameof(Clean)}"), ReleaseValue);
            }
        }
        
        private int AddValue(string path)
        {
            _logger.Info("Scheduling environment clean for " + path);
            return 1;
        }
        
        private int UpdateValue(string path, int value)
        {
            _logger.Info("Updating environment clean for " + path);
            return value = value + 1;
        }
        
        private int ReleaseValue(string path, int value)
        {
            _logger.Info("Releasing environment clean for " + path);
            value--;
            // E.g. two Schedule calls give 2; the first Clean returns 1 and keeps the directory,
            // and the second reaches 0 and goes on to delete it.
            if (value > 0)
            {
                return value;
            }

            if (!_fileSystem.DirectoryExists(path))
            {
                _logger.Error("Could not find directory: " + path);
                return value;
            }
            
            _logger.Info("Cleaning environment for " + path);
            // Schedule and Clean hold the same lock, so this update factory runs once per Clean and
            // the delete does not repeat.
            _fileSystem.DeleteDirectory(path, recursive: true);
            // The entry stays at zero rather than being removed, so a later Schedule counts up
            // from 0 to 1 through UpdateValue.
            return value;
        }
    }
}
