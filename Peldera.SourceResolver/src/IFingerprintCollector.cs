/*
 * Contract for a collector that decides which files it applies to and produces one typed
 * fingerprint per file, possibly null.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public interface IFingerprintCollector
    {
        FingerprintType FingerprintType { get; }
        Task<Fingerprint?> CollectFileFingerprintAsync(string filePath);
        bool ShouldCollectFingerprints(string filePath);
    }
}
