/*
 * Outcome codes of a dependency resolution run: per-tool "not available" codes, partial or full
 * results, failure, skips and prerequisite problems. Values are positional, so FullResults is 9
 * and inserting a member in the middle renumbers every later one.
 */
namespace Peldera.SourceResolver
{
    public enum DependencyResolverStatus
    {
        PipNotAvailable,
        NugetNotAvailable,
        MavenNotAvailable,
        GradleNotAvailable,
        BowerNotAvailable,
        NpmNotAvailable,
        ComposerNotAvailable,
        SbtNotAvailable,
        PartialResults,
        FullResults,
        FailedToResolve,
        ShouldNotBeResolved,
        UserExcluded,
        PrivateArtifactoryInaccessible,
        PrerequisiteFailed,
        LernaNotAvailable,
        YarnNotAvailable,
        GradlePropertiesFileMissing,
        IvyNotAvailable,
        SwiftPmNotAvailable,
        CocoaPodsNotAvailable,
        GoModulesNotAvailable
    }
}
