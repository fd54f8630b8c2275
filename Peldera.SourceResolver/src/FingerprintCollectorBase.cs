/*
 * Base for fingerprint collectors: the public method checks that the path is set and the file
 * exists, opens it for reading and hands the stream to the subclass hook, while a pattern set by
 * the subclass decides which paths the collector applies to.
 */
using System.Threading.Tasks;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public abstract class FingerprintCollectorBase : IFingerprintCollector
    {
        private readonly ScanFilePattern _collectionPattern;
        protected abstract Task<Fingerprint?> CollectFingerprintForFileStreamAsync(System.IO.FileStream fileStream);

        public FingerprintType FingerprintType { get; }

        protected FingerprintCollectorBase(ScanFilePattern collectionPattern, FingerprintType fingerprintType)
        {
            FingerprintType = fingerprintType;
            _collectionPattern = collectionPattern;
        }

        public async Task<Fingerprint?> CollectFileFingerprintAsync(string filePath)
        {
            Ensure.NotNullOrWhitespace(nameof(filePath), filePath);
            Ensure.FileExists(filePath);
            // The stream stays open until the subclass's task finishes and is disposed afterwards.
            using var fileStream = System.IO.File.OpenRead(filePath);
            return await CollectFingerprintForFileStreamAsync(fileStream);
        }

        public bool ShouldCollectFingerprints(string filePath)
        {
            Ensure.NotNullOrWhitespace(nameof(filePath), filePath);
            return _collectionPattern.IsMatchingAnyPattern(filePath);
        }
    }
}
