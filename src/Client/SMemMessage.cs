/*
 * One message in a memory-mapped view shared with another process: an 8-byte header, then the
 * payload, with the length stored by BitConverter in machine byte order. Write puts header and
 * payload at offset 0 under the shared mutex. For WaitResult messages it then polls the status
 * byte until the peer sets Ok or Response, raising ResponseReceived on Response. Read parses the
 * same layout and writes Ok back, which ends the writer's poll.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace Briraria.Carma.Cryptography.Client
{
    public class SMemMessage
    {
        public delegate void ResponseReceivedEvent(SMemMessage message); //sender arguments
        /// <summary>
        /// The limit covers the payload only; Write puts 8 header bytes in front, so a full message
        /// needs MaxBufferSize + 8 bytes of view.
        /// </summary>
        public const int MaxBufferSize = 1024 * 1024;

        // 0-1
        public MsgType type;
        public MsgStatus status;
        // 2
        public int side;
        // 3
        public MsgTransmission mode;
        // 4-7
        // data size int
        // 8-end
        public byte[] data;
        /// <summary>
        /// The stream and mutex come from the caller and are shared by every message on the
        /// connection; nothing here disposes them.
        /// </summary>
        private MemoryMappedViewStream stream;
        private Mutex mutex;

        public ResponseReceivedEvent ResponseReceived;
        public SMemMessage(MemoryMappedViewStream viewStream, Mutex workingMutex)
        {
            stream = viewStream;
            // 0 - wait response - sekation in watching
            // 1 - initialized - go sekation for write
            side = 1;
            mutex = workingMutex;
        } 
        /// <summary>
        /// Both status helpers rewind to offset 0. Read depends on this because it starts at the
        /// current position without seeking.
        /// </summary>
        public static MsgStatus GetStatus(MemoryMappedViewStream stream)
        {
            stream.Seek(1, System.IO.SeekOrigin.Begin);
            int result = stream.ReadByte();
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            return (MsgStatus)result;
        }
        public static void SetStatus(MemoryMappedViewStream stream, MsgStatus status)
        {
            stream.Seek(1, System.IO.SeekOrigin.Begin);
            stream.WriteByte((byte)status);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
        }
        public void Read()
        {
            mutex.WaitOne();

            //0-1 type/status
            byte[] sizeBytes = new byte[4];
            type   =  (MsgType)stream.ReadByte();
            status = (MsgStatus)stream.ReadByte();
            //2 side
            stream.ReadByte();
            //3 mode
            mode = (MsgTransmission)stream.ReadByte();
            //4-7 data size
            stream.Read(sizeBytes, 0, 4);
            int count = BitConverter.ToInt32(sizeBytes, 0);
            data = new byte[count];
            stream.Read(data, 0, count);

            //prepare read
            status = MsgStatus.Ok;
            // Writing Ok into the shared status byte is the acknowledgement the sender waits for
            // in Write.
            SetStatus(stream, status);

            mutex.ReleaseMutex();
        }
        public void Write()
        {
            //Save data
            if (data.Length > MaxBufferSize)
                throw new Exception($"Размер передаваемых данных больше максимального значения {MaxBufferSize}");

            mutex.WaitOne();
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            
            //===write values===
            //0-1 type/status
            stream.WriteByte((byte)type);
            stream.WriteByte((byte)status);
            //2 side
            stream.WriteByte((byte)side);
            //3 mode
            stream.WriteByte((byte)mode);
            //4-7 data size
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
            
            // Released before polling so the peer can take the mutex to read the message and
            // change its status.
            mutex.ReleaseMutex();

            MsgStatus respStatus = MsgStatus.Fail;
            //wait a seponse message
            if (type == MsgType.WaitResult)
            {
                // Loops with no timeout or pause, taking the mutex on every check. The Ready
                // status written above keeps it spinning until the peer answers.
                bool responded = false;
                while (!responded)
                {
                    mutex.WaitOne();
                    respStatus = GetStatus(stream);
                    if (respStatus == MsgStatus.Ok || respStatus == MsgStatus.Response)
                        responded = true;
                    mutex.ReleaseMutex();
                }
                // Ok means the chunk was taken with no reply; only Response runs the handler,
                // which reads the reply itself.
                if (respStatus == MsgStatus.Response)
                    ResponseReceived?.Invoke(this);
            }
        }
    }
}
