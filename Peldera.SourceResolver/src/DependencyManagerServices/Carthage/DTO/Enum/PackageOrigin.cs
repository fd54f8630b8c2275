/*
 * Labels where a Carthage package came from; Unknown, being zero, is the default value.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum
{
    public enum PackageOrigin
    {
        Unknown,
        Private,
        Regular,
        Resolved
    }
}
