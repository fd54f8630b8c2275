/*
 * Hashes a file's raw stream with Sha1Utils.CalculateSha1, registered with the pattern "*" and
 * tagged Sha1.
 */
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public sealed class Sha1Collector : FingerprintCollectorBase
    {
        public Sha1Collector() : base(new ScanFilePattern("*"), FingerprintType.Sha1)
        {
        }

        protected override async Task<Fingerprint?> CollectFingerprintForFileStreamAsync(FileStream fileStream)
        {
            // The hash is computed synchronously; Task.FromResult only wraps it to fit the async
            // hook.
            return await Task.FromResult(new Fingerprint {Value = Sha1Utils.CalculateSha1(fileStream) , Type = FingerprintType});
        }
    }
}
