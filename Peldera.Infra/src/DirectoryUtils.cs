using System.IO;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Directory and path helpers
    /// </summary>
    [PublicAPI]
    public static class DirectoryUtils
    {
        /// <summary>
        /// Gets the path of a file relative to a root directory, for example "/r/a/b.txt" under "/r" gives "a/b.txt".
        /// A file outside the root gives a path that climbs out of it with "..".
        /// </summary>
        /// <param name="filePath">The path of the file</param>
        /// <param name="rootDirectory">The directory the result is relative to</param>
        [Pure, NotNull]
        public static string GetRelativeFilePath([NotNull] string filePath, [NotNull] string rootDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(filePath), filePath);
            Ensure.NotNullOrWhitespace(nameof(rootDirectory), rootDirectory);

            return Path.GetRelativePath(rootDirectory, filePath);
        }
    }
}
