using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for byte data
    /// </summary>
    [PublicAPI]
    public static class ByteExtensions
    {
        /// <summary>
        /// Converts the bytes to a lower-case hexadecimal string, two digits a byte, for example { 0x0A, 0xFF } to "0aff".
        /// </summary>
        /// <param name="bytes">The bytes to convert</param>
        [Pure, NotNull]
        public static string ToHexString([NotNull] this byte[] bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);

            return Convert.ToHexStringLower(bytes);
        }

        /// <summary>
        /// Calculates the SHA-1 of the bytes with every white-space byte (space, tab, line feed, vertical tab,
        /// form feed, carriage return) left out, so content that differs only in white space gets the same hash.
        /// </summary>
        /// <param name="bytes">The bytes to hash</param>
        /// <returns>The hash as a lower-case hexadecimal string</returns>
        [Pure, NotNull]
        public static string CalculateSpacelessSha1([NotNull] this IReadOnlyCollection<byte> bytes)
        {
            Ensure.NotNull(nameof(bytes), bytes);

            var spaceless = bytes.Where(b => !IsWhitespace(b)).ToArray();
            return SHA1.HashData(spaceless).ToHexString();
        }

        private static bool IsWhitespace(byte value)
        {
            // ASCII white space: ' ', '\t', '\n', '\v', '\f', '\r'.
            return value == 0x20 || (value >= 0x09 && value <= 0x0D);
        }
    }
}
