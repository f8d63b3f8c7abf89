/*
 * Client side of a shared-memory exchange with a server process. Open first asks the server's main
 * point, "<name>_smem_main", for a connection-point name sent back as UTF-16 text. It then opens
 * that point's memory-mapped file and its two named mutexes. Send cuts the data into chunks of at
 * most MaxBufferSize and writes each as a WaitResult message; it collects the reply through
 * Receive once the last chunk is answered with Response.
 */
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;

namespace Briraria.Carma.Cryptography.Client
{
    public class SMemRequest
    {
        public MemoryMappedFile mmf;
        public MemoryMappedViewStream mmfvs;

        private Mutex mutex;
        private Mutex clientMutex;

        /// <summary>
        /// When true, Send skips the client mutex that otherwise holds the point for a whole send
        /// and reply.
        /// </summary>
        private readonly bool UnsafeClient;

        public string ConnectionPointName;

        public SMemRequest(bool unsafeClient=false)
        {
            UnsafeClient = unsafeClient;
        }

        private string GetConnectionPoint(string mainPointName)
        {
            SMemRequest mainRequest = new SMemRequest();
            mainRequest._Open(mainPointName + "_smem_main");
            // A null payload goes out as one zero byte, and the reply bytes are decoded as UTF-16
            // into the name.
            byte[] resultBytes = mainRequest.Send(null);
            return ConnectionPointName = Encoding.Unicode.GetString(resultBytes);
        }
        public void Open(string name)
        {
            var pointName = GetConnectionPoint(name);
            _Open(pointName);
        }
        protected void _Open(string name)
        {
            // The file and both mutexes must already exist under name, name + "_io_mutex" and name
            // + "_client_mutex"; otherwise OpenExisting throws.
            mmf = MemoryMappedFile.OpenExisting(name);
            mmfvs = mmf.CreateViewStream();
            mutex = Mutex.OpenExisting(name + "_io_mutex");
            clientMutex = Mutex.OpenExisting(name + "_client_mutex");
        }
        /// <summary>
        /// Returns null when no chunk is answered with Response.
        /// </summary>
        public byte[] Send(byte[] dataBytes, bool waitResult = true) // возвращает результат (если нужно) или null
        {
            if (!UnsafeClient)
                clientMutex.WaitOne();

            byte[] result = null;
            SMemMessage message = new SMemMessage(mmfvs, mutex);
            message.status = MsgStatus.Ready;
            message.type = MsgType.WaitResult;
            message.side = 1; // 0 - wait response - sekation in watching, 1 - initialized - go sekation for write
            
            // Null becomes a single zero byte so at least one chunk is written; an empty array
            // writes nothing and returns null.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(dataBytes ?? new byte[1 ]))
            {
                byte[] buffer = new byte[SMemMessage.MaxBufferSize];
                int readed = 0;
                while ((readed = stream.Read(buffer, 0, SMemMessage.MaxBufferSize)) > 0)
                {
                    // With 2.5 MiB of data, this gives chunks of 1 MiB, 1 MiB and 0.5 MiB. Only
                    // the third is marked End and gets the reply handler.
                    message.data = buffer.Take(readed).ToArray();
                    if (stream.Position == stream.Length)
                    {
                        message.mode = MsgTransmission.End;
                        // The handler runs inside Write on this thread, so result is set before
                        // Send returns.
                        message.ResponseReceived += new SMemMessage.ResponseReceivedEvent((SMemMessage m) =>
                        {
                            result = Receive();
                        });
                    }
                    message.Write();
                }
            }
            
            if(!UnsafeClient)
                clientMutex.ReleaseMutex();

            return result;
        }
        /// <summary>
        /// The first reply chunk is read at once, since the peer's Response status means it is
        /// already in place. Later chunks are read each time the status turns back to Ready, and
        /// reading stops after a chunk marked End. Read writes Ok after every chunk, so the same
        /// chunk is not read twice.
        /// </summary>
        private byte[] Receive()
        {
            List<byte> resultBytes = new List<byte>();
            SMemMessage message = new SMemMessage(mmfvs, mutex);
            message.Read();
            resultBytes.AddRange(message.data);
            while (message.mode != MsgTransmission.End)
            {
                mutex.WaitOne();
                if (SMemMessage.GetStatus(mmfvs) == MsgStatus.Ready)
                {
                    // Released before Read because Read takes the mutex itself.
                    mutex.ReleaseMutex();
                    message.Read();
                    resultBytes.AddRange(message.data);
                }
                else
                    mutex.ReleaseMutex();
            }
            return resultBytes.ToArray();
        }
    }
}
