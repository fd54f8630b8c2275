/*
 * Contract that parses Gradle build file text into a GradleNode.
 */
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Models;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Parser
{
    public interface IGradleParserService
    {
        GradleNode Parse(string fileContent);
    }
}
