/*
 * Buffers a whole response in memory and exposes it as a stream whose Length is a caller-given
 * value, not the buffered size. The constructor writes any preloaded bytes first, then copies the
 * rest of the response, then rewinds, so reading starts with the preloaded data. Position is
 * tracked separately from the memory stream and moves with Read, Write and Seek.
 */
namespace Briraria.Carma.Cryptography.Client
{
    using System;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.IO.Compression;

    internal class ResponseDataStream : Stream
    {
        private long dataLength;
        private long position;
        private Stream sourceStream = new MemoryStream();

        private ResponseDataStream() { }

        protected override void Dispose(bool disposing)
        {
            sourceStream.Dispose();
            base.Dispose(disposing);
        }

        public ResponseDataStream(Stream responseStream, long length, byte[] preloadedData)
        {
            if (preloadedData != null && preloadedData.Length > 0)
            {
                sourceStream.Write(preloadedData, 0, preloadedData.Length);
            }
            // CopyTo reads the response to its end, so it is fully consumed before the constructor
            // returns.
            responseStream.CopyTo(sourceStream);
            sourceStream.Seek(0, SeekOrigin.Begin);
            // length is stored as given and is not checked against the bytes copied.
            dataLength = length;
        }

        public override bool CanRead => sourceStream.CanRead;

        public override bool CanSeek => sourceStream.CanSeek;

        public override bool CanWrite => sourceStream.CanWrite;

        public override long Length => dataLength;

        public override long Position
        {
            get => position;
            // Assigning Position has no effect; Seek moves both streams.
            set { }
        }

        public override void Flush()
        {
            sourceStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {

            var readed = sourceStream.Read(buffer, offset, count);
            if (readed > 0)
            {
                position += readed;
            }
            return readed;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            var seek = sourceStream.Seek(offset, origin);
            position = seek;
            return seek;
        }

        public override void SetLength(long value)
        {
            sourceStream.SetLength(value);
            dataLength = value;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            sourceStream.Write(buffer, offset, count);
            position += count;
        }
    }
}
