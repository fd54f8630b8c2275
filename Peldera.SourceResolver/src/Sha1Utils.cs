/*
 * Computes SHA-1 digests as hex strings, from a stream or from a byte collection, with a
 * whitespace-ignoring variant that delegates to CalculateSpacelessSha1.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public static class Sha1Utils
    {
        public static string CalculateSha1(Stream stream)
        {
            // A null stream is rejected before any work is done, and each call creates and
            // disposes its own SHA1Managed instance.
            Ensure.NotNull(nameof(stream), stream);
            using var sha1Service = new SHA1Managed();
            // ComputeHash reads the stream from its current position to the end.
            var hash = sha1Service.ComputeHash(stream);
            return hash.ToHexString();
        }

        public static string CalculateSha1(IReadOnlyCollection<byte> bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);
            using var sha1Service = new SHA1Managed();
            // The collection is copied into an array because ComputeHash takes a byte array.
            var hash = sha1Service.ComputeHash(bytes.ToArray());
            return hash.ToHexString();
        }

        public static string CalculateSha1IgnoreWhitespace(IReadOnlyCollection<byte> bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);
            return bytes.CalculateSpacelessSha1();
        }
    }
}
