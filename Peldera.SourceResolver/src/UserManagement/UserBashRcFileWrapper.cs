/*
 * Writes a set of environment variables to a bash rc file as export lines on construction and
 * deletes that file on dispose. Override returns a new wrapper with merged variables at a fresh
 * temp path, leaving this wrapper and its file untouched. Each wrapper deletes only its own file,
 * so every one returned by Override must be disposed separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class UserBashRcFileWrapper : IDisposable
    {
        private readonly IDictionary<string, string> _envVars;
        private readonly IDisposable _disposableFile;

        private static readonly IExtendedLogger Logger =
            Logging.Logger.LogManager.GetCurrentClassLogger();

        public string FilePath { get; }

        public UserBashRcFileWrapper(string filePath, IDictionary<string, string> envVars)
        {
            _envVars = envVars;
            FilePath = filePath;
            WriteFile();
            // The delete action is wrapped in a Disposable: a file that is already gone is
            // skipped, and a failed delete is logged rather than thrown.
            _disposableFile = new Disposable(() => 
            {
                if(File.Exists(filePath))
                {
                    try { File.Delete(filePath); }
                    catch(Exception e)
                    {
                        Logger.Error($"Failed to delete file {filePath} due to an error", e);
                    }
                }
            }, Logger);
        }

        private void WriteFile()
        {
            try
            {
                // FileMode.Create truncates an existing file, so the file ends up holding only
                // this wrapper's variables.
                using var file = File.Open(FilePath, FileMode.Create, FileAccess.Write);
                using var sw = new StreamWriter(file);
                foreach (var (key, value) in _envVars)
                {
                    // Each value is single-quoted, with every inner quote written as '\'' so bash
                    // reads it literally: a value it's is written as 'it'\''s'. A null value
                    // becomes an empty string, and keys are written unquoted.
                    sw.WriteLine($"export {key}='{value?.Replace("'", "'\\''")}'");
                }
            }
            catch (Exception e)
            {
                // The error is rethrown, so the constructor fails before any Disposable exists for
                // the file.
                Logger.Error($"Failed to write the bash .rc file at {FilePath} due to an error", e);
                throw;
            }
        }

        public UserBashRcFileWrapper Override(IUserContext userContext, IDictionary<string, string> envVars)
        {
            // The caller's variables replace same-named entries in a copy, so this wrapper's own
            // dictionary never changes.
            var clone = new Dictionary<string, string>(_envVars);
            foreach (var (key, value) in envVars)
            {
                clone[key] = value;
            }
            return new UserBashRcFileWrapper(
                Path.ChangeExtension(userContext.GetTempFilePath(), ".bashrc"), 
                clone);
        }


        public void Dispose()
        {
            _disposableFile.Dispose();
        }

        public override string ToString()
        {
            return FilePath;
        }
    }
}
