/*
 * Numbered failure codes, starting at 3, for authentication, parsing, permissions and thresholds.
 */
namespace Peldera.ScaResolver
{
    public enum ErrorCodes
    {
        AuthenticationFailure = 3,
        InternalError = 4,
        ParsingError = 5,
        ExceededVulnerabilitySeverityThreshold = 6,
        InsufficientPermissions = 7,
        BreakBuild = 8,
    }
}
