/*
 * Exit codes numbered explicitly from 3 to 8, with no gaps.
 */
namespace ScaResolver
{
	public enum ErrorCodes
	{
		AuthenticationFailure = 3,
		InternalError = 4,
		ParsingError = 5,
		ExceededVulnerabilitySeverityThreshold = 6,
		InsufficientPermissions = 7,
		BreakBuild = 8
	}
}
