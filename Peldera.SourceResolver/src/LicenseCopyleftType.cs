namespace Peldera.SourceResolver
{
    /// <summary>
    /// Describes the the copylefts options of the license.
    /// </summary>
    public enum LicenseCopyleftType
    {
        /// <summary>
        /// No copyleft type was specified.
        /// </summary>
        Empty,
        /// <summary>
        /// When used the entire work must be shared.
        /// </summary>
        Full,
        /// <summary>
        /// The work (or any derivatives) must share those changes.
        /// </summary>
        Partial,
        /// <summary>
        /// There are no copyleft agreements.
        /// </summary>
        NoCopyleft
    }
}
