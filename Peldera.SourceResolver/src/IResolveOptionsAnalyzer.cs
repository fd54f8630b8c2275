/*
 * Per-manager contract mapping relative file paths under a base directory to resolution settings,
 * as the Carthage analyzer does.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IResolveOptionsAnalyzer
    {
        DependencyResolutionConfiguration GenerateResolveOptions(
            IReadOnlyCollection<string> relativeFilePaths,
            string baseDirectory,
            ScanArguments clientScanArguments);
    }
}
