/*
 * Contract that applies a template to a working directory using the given file content and module
 * names.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates
{
    public interface IFallbackTemplate
    {
        void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules);
    }
}
