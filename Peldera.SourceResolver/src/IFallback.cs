/*
 * A single parameterless fallback action, run through Apply.
 */
namespace Peldera.SourceResolver
{
    public interface IFallback
    {
        void Apply();
    }
}
