namespace Peldera.SourceResolver
{
    /// <summary>
    /// Describes the the linking type of the license.
    /// </summary>
    public enum LicenseLinkingType
    {
        /// <summary>
        /// No linking type was specified.
        /// </summary>
        Empty,
        /// <summary>
        /// May cause the entire codebase to be licensed under the same license.
        /// </summary>
        Viral,
        /// <summary>
        /// In most cases, it will not affect the codebase linking.
        /// </summary>
        NonViral,
        /// <summary>
        /// In the case of binaries, linking with binaries will cause the codebase to be licensed under the same license.
        /// </summary>
        Dynamic
    }
}
