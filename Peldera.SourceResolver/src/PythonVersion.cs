/*
 * Major Python versions told apart during resolution: 2 and 3.
 */
namespace Peldera.SourceResolver
{
    public enum PythonVersion
    {
        V2,
        V3
    }
}
