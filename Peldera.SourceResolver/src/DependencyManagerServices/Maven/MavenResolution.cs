/*
 * Static helpers for running and interpreting Maven's dependency:tree goal. BuildArgs composes the
 * mvn command line together with the path of the file it writes to.
 * ParseDependencyTreeCommandError turns a failed run's output into either a private-repository
 * exception or a generic installation failure, and records a diagnostic value in each case. The
 * class also keeps a per-scan local repository folder in the scan context, checks for the test
 * scope and declares empty marker types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven;

public static class MavenResolution
{
    public const string MavenDependencyResolutionScope = "MavenDependencyResolution";
    private const string DevelopmentScopeName = "test";
    private const string LocalRepositoryPathKey = nameof(MavenResolution) + "_LOCAL_REPOSITORY";
    private const string MavenDependencyTreeOutputFile = "dependency_tree.txt";
    /// <summary>
    /// Every pom.xml is resolved on its own, so the tree of an aggregator pom is not run over its
    /// modules (-N), whose trees would overwrite one another in the one output file.
    /// </summary>
    private const string MavenDependencyTreeCommandFormat =
        "mvn dependency:tree -N {0} -DoutputType=text -DoutputFile={1} {2}";

    // Example:
    // Failed to execute goal on project xxx: Could not resolve dependencies for project xxx: \nCould not transfer artifact com.foo:bar:jar:x.y.z from/to myrepo (<repository url>): The following artifacts could not be resolved: com.foo:bar:jar:x.y.z, com.foo:bar:pom:x.y.z: Failed to transfer file: <artifact url>. Return code is: 400, ReasonPhrase: Bad Request.
    private const string PrivateArtifactoryErrorRegex =
        @"Could not transfer artifact [^\(]*from/to ([^w]*) \((.*?)\):";

    public static readonly string ManifestFileContextKey = nameof(MavenResolution) + "_MANIFEST_FILE";

    /// <summary>
    /// Computed once, at type initialization, from the location of the assembly that
    /// Assembly.GetCallingAssembly reports; if that location has no directory, the result is the
    /// relative path maven-resolver.
    /// </summary>
    internal static readonly string MavenResolverExecutablePath = Path.Combine(
        Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? string.Empty,
        "maven-resolver");

    /// <summary>
    /// Case-insensitive match against "test"; a null scope gives false.
    /// </summary>
    public static bool IsDevelopmentScope(this string scope) =>
        DevelopmentScopeName.Equals(scope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first call for a context creates a folder under the project path, named
    /// maven-repository- plus a random name with its extension dropped (abcd1234.xyz gives
    /// maven-repository-abcd1234). Later calls return that same instance from the context.
    /// </summary>
    public static DisposableFolder GetOrAddLocalRepository(this IScanContext @this, IExtendedLogger logger)
    {
        return @this.GetOrAddContextValue(LocalRepositoryPathKey,
            () => new DisposableFolder(
                Path.Combine(@this.ProjectPath, "maven-repository-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName())), logger));
    }


    internal static DependencyCommandArguments<TServiceMarker> BuildArgs<TServiceMarker>(
        string workingDirectory, string configFilePath, string manifestFile,
        string additionArguments)
    {
        // The same path goes into the command's -DoutputFile and into the arguments as the file to
        // read back, so the two agree.
        var dependencyTreeOutputFile = Path.Combine(workingDirectory, MavenDependencyTreeOutputFile);
        return new DependencyCommandArguments<TServiceMarker>(workingDirectory,
            GenerateMavenDependencyTreeCommand(
                dependencyTreeOutputFile,
                additionArguments,
                configFilePath),
            dependencyTreeOutputFile,
            manifestFile) { RetrieveAllOutput = true };
    }

    /// <summary>
    /// With no config file the first slot is empty, so for the arguments "-q" the command is "mvn
    /// dependency:tree -N  -DoutputType=text -DoutputFile=&lt;path&gt; -q". Trim removes the
    /// trailing space that is left when the extra arguments are empty.
    /// </summary>
    private static string GenerateMavenDependencyTreeCommand(string fileOutput, string additionalArguments,
        string configFilePath = null) =>
        string.Format(MavenDependencyTreeCommandFormat, configFilePath == null ? string.Empty : $"-s {PathUtil.SanitizeFilePath(configFilePath)}",
        PathUtil.SanitizeFilePath(fileOutput), additionalArguments).Trim();

    internal static Exception ParseDependencyTreeCommandError(string processOutput, string processError,
        IScanMetadataCollectionScope diagnosticsScope)
    {
        // Check for private artifactory error
        var result = Regex.Match(processOutput, PrivateArtifactoryErrorRegex);
        // Output that shows no failed artifact transfer is reported as a generic installation
        // failure.
        if (!result.Success)
        {
            diagnosticsScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
            return new InstallDependenciesFailureException("Failed to resolve", ResolvingModuleType.Maven, MavenDependencyTreeCommandFormat,
                processError, processOutput);
        }

        diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");

        var missingRepositories = ExtractUnresolvedRepositories(result);
        return new PrivateArtifactoryInaccessibleException(
            "Failed to resolve " + Environment.NewLine + " " + string.Join(Environment.NewLine, missingRepositories),
            ResolvingModuleType.Maven, MavenDependencyTreeCommandFormat, processError, processOutput);
    }

    private static IEnumerable<string> ExtractUnresolvedRepositories(Match result)
    {
        // Group 0, the whole match, is skipped. The captures of group 1, the repository id, and of
        // group 2, the URL inside the parentheses, are zipped pairwise into messages. Regex.Match
        // returns a single match, so this yields one line.
        var captureCollectionGroup = result.Groups.Cast<Group>().Skip(1).Select(x => x.Captures);

        return captureCollectionGroup.ElementAt(0)
            .Zip(captureCollectionGroup.ElementAt(1), (x, y) => new
            {
                repositoryId = x,
                url = y
            })
            .Select(x => $"Repository '{x.repositoryId}' not found at {x.url}");
    }

    /// <summary>
    /// Empty types used as generic type arguments; MavenCli tags the dependency:tree command output
    /// that MavenAnalyzer consumes.
    /// </summary>
    public abstract class NativeMavenApi
    {
    }

    public abstract class MavenCli
    {
    }
}
