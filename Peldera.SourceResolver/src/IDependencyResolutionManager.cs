/*
 * Contract that builds resolution settings for a scan's relative file paths and reports the file
 * pattern the resolvers require.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IDependencyResolutionManager
    {
        DependencyResolutionConfiguration GenerateDependencyResolutionConfiguration(
            IReadOnlyCollection<string> relativeFilePaths, 
            string baseDirectory,
            ScanArguments clientScanArguments);

        ScanFilePattern GetAllResolverRequiredFilesPattern();
    }
}
