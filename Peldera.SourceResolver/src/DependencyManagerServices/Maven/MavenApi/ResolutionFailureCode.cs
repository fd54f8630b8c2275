/*
 * Maven resolution failure codes; the first five count up from zero, while UnknownError is pinned
 * at 100.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    public enum ResolutionFailureCode
    {
        TransferCorrupted,
        TransferFailed,
        ArtifactDescriptionInvalid,
        ArtifactDescriptionMissing,
        RepositoryNotAccessible,
        UnknownError = 100
    }
}
