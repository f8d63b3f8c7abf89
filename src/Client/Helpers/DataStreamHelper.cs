/*
 * Reads a whole stream into a byte array, synchronously or asynchronously.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client.Helpers
{
    public class DataStreamHelper
    {
        /// <summary>
        /// Copies from the current position to the end, then disposes the source stream, so the
        /// caller must not use it afterwards.
        /// </summary>
        public static byte[] ReadAllBytes(Stream source)
        {
            using (source)
            using (var ms = new MemoryStream())
            {
                source.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Leaves the stream open. A null stream gives an empty array, and a seekable stream is
        /// rewound first so bytes already consumed are included.
        /// </summary>
        public static async Task<byte[]> ReadAllBytesAsync(Stream stream)
        {
            if (stream == null) return Array.Empty<byte>();
            
            if (!stream.CanRead)
            {
                throw new InvalidOperationException("Поток не доступен для чтения.");
            }

            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            using (var memStream = new MemoryStream())
            {
                await stream.CopyToAsync(memStream).ConfigureAwait(false);
                return memStream.Length == 0 
                    ? Array.Empty<byte>() 
                    : memStream.ToArray();
            }
        }
    }
}
