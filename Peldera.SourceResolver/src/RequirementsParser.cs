/*
 * Reads a pip-style requirements file and returns the package names it lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver
{
    public class RequirementsParser
    {
        public static IReadOnlyCollection<string> GetPackageNames(string requirementsFilePath)
        {
            // Blank lines are skipped, and each remaining line keeps only the trimmed text before
            // its first "==", so "requests==2.0" yields "requests"; a line with no "==" is kept
            // whole.
            return File
                .ReadAllLines(requirementsFilePath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split("==")[0].Trim())
                .ToList()
                .AsReadOnly();
        }

    }
}
