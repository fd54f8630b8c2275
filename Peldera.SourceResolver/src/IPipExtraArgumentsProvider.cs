/*
 * Gathers pip extra arguments from requirement lines and exposes them with index URLs.
 */
namespace Peldera.SourceResolver
{
    public interface IPipExtraArgumentsProvider
    {
        void UpdateArguments(string requirementLine);
        string GetArguments();
        string IndexUrl { get; }
        string ExtraIndexUrl { get; }
    }
}
