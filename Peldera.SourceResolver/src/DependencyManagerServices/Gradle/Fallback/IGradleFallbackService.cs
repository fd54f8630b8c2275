/*
 * Contract that generates a fallback Gradle project in a working directory for the named modules.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback
{
    public interface IGradleFallbackService
    {
        void GenerateFallbackProject(string workingDirectory, IEnumerable<string> modules);
    }
}
