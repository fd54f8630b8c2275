/*
 * Exposes a scan pattern made of the Dockerfile name plus a wildcard, built anew on each read.
 */
using Peldera.SourceResolver;

namespace Peldera.Common
{
    public static class Docker
    {
        private const string ContainerFileName = "Dockerfile";

        public static ScanFilePattern ContainerScanFilePattern => new ScanFilePattern($"{ContainerFileName}*");
    }
}
