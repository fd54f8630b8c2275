using System.IO;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for <see cref="Stream"/>
    /// </summary>
    [PublicAPI]
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the stream from its current position to the end. The stream is left open.
        /// </summary>
        /// <param name="stream">The stream to read</param>
        /// <returns>The bytes read</returns>
        [NotNull]
        public static async Task<byte[]> ToBytesAsync([NotNull] this Stream stream)
        {
            Ensure.NotNull(nameof(stream), stream);

            using (var memoryStream = new MemoryStream())
            {
                await stream.CopyToAsync(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Reads the stream from its current position to the end as text. UTF-8 is assumed unless a byte order mark
        /// names another encoding. The stream is left open.
        /// </summary>
        /// <param name="stream">The stream to read</param>
        /// <returns>The text read</returns>
        [NotNull]
        public static async Task<string> ToStringAsync([NotNull] this Stream stream)
        {
            Ensure.NotNull(nameof(stream), stream);

            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
