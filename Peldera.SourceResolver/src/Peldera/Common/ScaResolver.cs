/*
 * Fixed file name of a JSON results file, kept as a read-only string.
 */
namespace Peldera.Common
{
    public static class ScaResolver
    {
        public static readonly string ManifestFileName = ".cxsca-results.json";
    }
}
