/*
 * Reads Ivy report files from a directory, either returning a V1 dependency map or adding results
 * to a resolution service for the new tree.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IIvyReportFileParser
    {
        IDictionary<ResolvedDependencyId, ResolvedDependencyV1> ResolveReportFile(string ivyReportFilesDir);

        void ResolveReportFileNewTree(
            IDependencyResolutionService dependencyResolutionService,
            string ivyReportFilesDir);
    }
}
