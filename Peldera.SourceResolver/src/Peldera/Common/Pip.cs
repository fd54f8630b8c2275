/*
 * Holds four comma-separated requirements file name patterns, wrapped once in a single shared
 * ScanFilePattern.
 */
using Peldera.SourceResolver;

namespace Peldera.Common
{
    public static class Pip
    {
        private const string RequirementsFileName = "requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt";
        public static readonly ScanFilePattern PipRequirementsScanPattern = new ScanFilePattern(RequirementsFileName);
    }
}
