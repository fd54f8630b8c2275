/*
 * Resolves a Maven project's dependencies by running mvn dependency:tree in the project directory,
 * which writes a text tree to a file that is parsed into MavenTextTreeRow items. A non-zero exit
 * becomes an exception. If the console output matches an artifact-transfer error, the exception
 * names the unreachable repository; otherwise a generic resolution failure is raised. IsInstalled
 * probes for Maven by running mvn --version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public sealed class MavenService : IMavenService
    {
        private const string MavenDependencyTreeOutputFile = "dependency_tree.txt";
        private const string PrivateArtifactoryErrorRegex = @"Could not transfer artifact group[^\(]*from/to ([^w]*) \((.*?)\):";

        private static readonly string MavenDependencyTreeCommand = $"mvn dependency:tree -DoutputType=text -DoutputFile={MavenDependencyTreeOutputFile}";

        public IReadOnlyCollection<MavenTextTreeRow> ResolveDependencies(string workingDirectory)
        {
            var dependencyTreeOutputFile = Path.Combine(workingDirectory, MavenDependencyTreeOutputFile);
            
            try
            {
                // Output is retrieved so that a failure can be inspected for repository errors.
                var processOutput = CommandLineService.ExecuteCommand(workingDirectory, MavenDependencyTreeCommand, retrieveOutput: true);
                if (processOutput.ExitCode != 0)
                {
                    throw ParseDependencyTreeCommandError(processOutput);
                }

                return MavenTextTreeRow.Parse(File.ReadAllText(dependencyTreeOutputFile));
            }
            finally
            {
                // Deletes the tree file on success and failure alike; File.Delete does not treat a
                // missing file as an error.
                File.Delete(dependencyTreeOutputFile);
            }
        }

        private static Exception ParseDependencyTreeCommandError(ProcessOutput processOutput)
        {
            // Regex.Match returns only the first matching transfer error, so at most one
            // repository is reported.
            var result = Regex.Match(processOutput.Output, PrivateArtifactoryErrorRegex);
            if (!result.Success)
            {
                return new InstallDependenciesFailureException("Failed to resolve", ResolvingModuleType.Maven, MavenDependencyTreeCommand, processOutput.Error, processOutput.Output);
            }

            var unresolvedRepositories = ExtractUnresolvedRepositories(result);
            return new PrivateArtifactoryInaccessibleException("Failed to resolve " + Environment.NewLine + " " + string.Join(Environment.NewLine, unresolvedRepositories), ResolvingModuleType.Maven, MavenDependencyTreeCommand, processOutput.Error, processOutput.Output);
        }

        private static IEnumerable<string> ExtractUnresolvedRepositories(Match result)
        {
            // Group 0 is the whole match. Groups 1 and 2 hold the repository id and URL, which Zip
            // pairs into one message per capture.
            var captures = result.Groups
                .Skip(1)
                .Select(x => x.Captures);
            return captures.ElementAt(0)
                .Zip(captures.ElementAt(1), (x, y) => new {repositoryId = x, url = y})
                .Select(x => $"Repository '{x.repositoryId}' not found at {x.url}");
        }

        public DependencyType DependencyType => DependencyType.MAVEN;

        public bool IsInstalled() => CommandLineService.IsCommandSuccessfullyExecuted("mvn --version");
    }
}
