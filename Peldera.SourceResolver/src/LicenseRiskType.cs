namespace Peldera.SourceResolver
{
    /// <summary>
    /// Describes the risk level generally associated with this license (indication of how easy to be effected by legal issues).
    /// </summary>
    public enum LicenseRiskType
    {
        /// <summary>
        /// Describes a license with low risk.
        /// </summary>
        Low,
        /// <summary>
        /// Describes a license with medium risk.
        /// </summary>
        Medium,
        /// <summary>
        /// Describes a license with high risk.
        /// </summary>
        High,
        /// <summary>
        /// The risk is unknown, probably because the license is not resolved.
        /// </summary>
        Unknown
    }
}
