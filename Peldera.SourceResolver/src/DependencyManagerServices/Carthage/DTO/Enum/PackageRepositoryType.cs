/*
 * Kinds of repository a Carthage package can point at; Unknown is the zero default.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum
{
    public enum PackageRepositoryType
    {
        Unknown,
        Git,
        Binary,
        Github
    }
}
