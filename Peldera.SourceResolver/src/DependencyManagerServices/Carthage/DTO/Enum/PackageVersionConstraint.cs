/*
 * Kinds of Carthage version constraint; constraint classes sort across kinds by this declared
 * order.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum
{
    public enum PackageVersionConstraint
    {
        Any,
        CompatibleWith,
        AtLeast,
        Exactly,
        GitReference
    }
}
