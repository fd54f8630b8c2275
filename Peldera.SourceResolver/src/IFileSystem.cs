/*
 * File-system abstraction for reading, writing, moving and deleting files and directories,
 * enumerating files by pattern, decompressing a stream to a file path, restoring file content and
 * reading one file out of a tar archive.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public interface IFileSystem
    {
        string ReadFile(string filePath);

        void WriteFile(string filePath, string fileContent);

        bool DirectoryExists(string path);

        /// <summary>
        /// Deletion is non-recursive unless recursive is passed as true.
        /// </summary>
        void DeleteDirectory(string path, bool recursive = false);

        bool FileExists(string path);

        void DeleteFile(string filePath);

        void MoveFile(string originFilePath, string destFilePath);

        Task DecompressStream(Stream stream, string filePath);

        IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOptions);

        void RestoreContent(string filePath, string fileContent);

        string GetFileFromTar(string tarPath, string relativeFilePath);
    }
}
