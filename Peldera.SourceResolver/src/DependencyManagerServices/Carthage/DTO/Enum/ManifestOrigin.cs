/*
 * Names the three kinds of source a Carthage manifest can come from.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum
{
    public enum ManifestOrigin
    {
        FileSystem,
        Git,
        Github
    }
}
