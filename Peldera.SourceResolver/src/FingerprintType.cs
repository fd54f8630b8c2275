/*
 * Hash kinds for fingerprints: plain SHA-1 and a JavaScript SHA-1 variant.
 */
namespace Peldera.SourceResolver
{
    public enum FingerprintType
    {
        Sha1,
        JavascriptSha1
    }
}
