namespace Peldera.SourceResolver
{
    /// <summary>
    /// Describes the the royalty options of the license.
    /// </summary>
    public enum LicenseRoyaltyType
    {
        /// <summary>
        /// No royalty type was specified.
        /// </summary>
        Empty,
        /// <summary>
        /// The work and all derivatives are royalty free.
        /// </summary>
        Free,
        /// <summary>
        /// The work and all derivatives are royalty conditional.
        /// </summary>
        Conditional,
        /// <summary>
        /// The work and all derivatives are not royalty free.
        /// </summary>
        NotFree
    }
}
