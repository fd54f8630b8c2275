/*
 * Checks whether a file with a given name exists in the same folder as another file's path.
 */
using System.IO;

namespace Peldera.SourceResolver
{
    public static class FileFolderUtils
    {
        public static bool DoesFileExistInSameFolder(this string file1FullPath, string file2Name)
        {
            // GetDirectoryName gives null for a root or null path; falling back to an empty string
            // makes the check look for file2Name relative to the current directory.
            var folder = System.IO.Path.GetDirectoryName(file1FullPath) ?? string.Empty;
            var pathToSecondFile = System.IO.Path.Combine(folder, file2Name);
            return File.Exists(pathToSecondFile);
        }
    }
}
