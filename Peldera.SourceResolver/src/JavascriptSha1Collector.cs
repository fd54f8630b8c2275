/*
 * Fingerprints JavaScript files by reading the whole file into memory and hashing the bytes with
 * Sha1Utils.CalculateSha1IgnoreWhitespace, tagging the result as JavascriptSha1.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class JavascriptSha1Collector : FingerprintCollectorBase
    {
        /// <summary>
        /// Applies only to paths matching the pattern "*.js".
        /// </summary>
        public JavascriptSha1Collector() : base(new ScanFilePattern("*.js"), FingerprintType.JavascriptSha1)
        {
        }

        protected override async Task<Fingerprint> CollectFingerprintForFileStreamAsync(FileStream fileStream)
        {
            var sha1 = Sha1Utils.CalculateSha1IgnoreWhitespace(RemoveJavascriptComments(await fileStream.ToBytesAsync()));
            return new Fingerprint {Value = sha1, Type = FingerprintType};
        }

        private IReadOnlyCollection<byte> RemoveJavascriptComments(IReadOnlyCollection<byte> fileBytes)
        {
            return fileBytes;
        }
    }
}
