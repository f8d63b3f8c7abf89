/*
 * Copies one stream into another in fixed-size chunks and reports the running byte count after
 * each read. The three short overloads fill in a 4096-byte buffer or a callback that does nothing,
 * and all of them delegate to the full overload, which returns the total number of bytes copied.
 */
using System;
using System.IO;

namespace Briraria.Carma.Cryptography
{
    internal static class StreamExtensions
    {
        private const int DefaultBufferSize = 4096;

        public static long CopyTo(this Stream source, Stream destination)
        {
            return CopyTo(source, destination, DefaultBufferSize, _ => { });
        }

        public static long CopyTo(this Stream source, Stream destination, int bufferSize)
        {
            return CopyTo(source, destination, bufferSize, _ => { });
        }

        public static long CopyTo(this Stream source, Stream destination, Action<long> reportProgress)
        {
            return CopyTo(source, destination, DefaultBufferSize, reportProgress);
        }

        /// <summary>
        /// Метод потокового копирования, использующий встроенный метод .NET Read,
        /// с добавлением отчета о количестве скопированных байт.
        /// </summary>
        /// <param name="source">Поток источника копирования.</param>
        /// <param name="destination">Поток назначения копирования.</param>
        /// <param name="reportProgress">Делегат отчета о процессе вычислений.</param>
        public static long CopyTo(this Stream source, Stream destination, int bufferSize, Action<long> reportProgress)
        {
            // All three arguments are checked before anything is read, so a null callback fails at
            // once.
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");
            if (reportProgress == null) throw new ArgumentNullException("reportProgress");

            // A bufferSize of zero makes the first Read return 0, so nothing is copied and 0 is
            // returned; a negative size throws when the array is allocated.
            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            // Copying starts at the source's current position and stops at the first read that
            // returns 0.
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                totalBytesRead += bytesRead;
                // Progress is reported before the chunk is written, and the total already includes
                // that chunk. For example, 10,000 bytes read in full 4096-byte chunks report 4096,
                // 8192 and 10000.
                reportProgress(totalBytesRead);
                destination.Write(buffer, 0, bytesRead);
            }

            // Flushed once, after the last chunk; neither stream is closed or rewound here.
            destination.Flush();

            return totalBytesRead;
        }
    }
}
