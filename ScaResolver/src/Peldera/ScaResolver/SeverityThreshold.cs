/*
 * Severity levels ordered Low, Medium, High, with None as the final member.
 */
namespace Peldera.ScaResolver
{
    public enum SeverityThreshold
    {
        Low,
        Medium,
        High,
        None
    }
}
