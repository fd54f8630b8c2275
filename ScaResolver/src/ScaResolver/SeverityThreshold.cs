/*
 * Declared order: Low, Medium, High, then None last.
 */
namespace ScaResolver
{
	public enum SeverityThreshold
	{
		Low,
		Medium,
		High,
		None
	}
}
