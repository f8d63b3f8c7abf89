// The replacement of the Carma service for Security: its shared-memory end (smem://NAME) and its
// registration (Local\carma). Named memory maps and mutexes exist only on Windows and, under Mono,
// within one process, so this end runs in the client's own Mono process. It creates NAME_smem_main,
// answers it with the connection point NAME_smem_point, and passes each request framed there to the
// HTTP replacement, framing the reply with Content-Length.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Text;
using System.Threading;

namespace CarmaService.SMem
{
    public sealed class SMemService
    {
        // A message: type, status, side (1 = written by the client), mode (1 = last chunk), size, data.
        private const byte Ok = 0, Ready = 1, Busy = 2, Response = 4, End = 1;
        private const int MaxChunk = 1024 * 1024;

        private readonly string _name;
        private readonly string _httpUrl;
        private MemoryMappedFile _registration;

        public SMemService(string name, string httpUrl)
        {
            _name = name;
            _httpUrl = httpUrl.TrimEnd('/');
        }

        public void Start()
        {
            var json = "{\"connectionPoints\":[{\"protocol\":\"http\",\"url\":\"" + _httpUrl
                + "\",\"description\":\"Carma service replacement\",\"accessToken\":\"\"}],\"version\":1}";
            _registration = MemoryMappedFile.CreateNew("Local\\carma", 64 * 1024);
            using (var view = _registration.CreateViewStream())
                view.Write(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));

            string pointName = _name + "_smem_point";
            var main = new Point(_name + "_smem_main");
            var point = new Point(pointName);
            Run(() => main.Serve(_ => Encoding.Unicode.GetBytes(pointName)));
            Run(() => point.Serve(Forward));
        }

        private static void Run(ThreadStart loop) => new Thread(loop) { IsBackground = true }.Start();

        /// <summary>Sends "METHOD /path HTTP/1.0" header and body to the HTTP replacement; returns its reply framed.</summary>
        private byte[] Forward(byte[] request)
        {
            int headerEnd = IndexOf(request, Encoding.ASCII.GetBytes("\r\n\r\n"));
            var lines = Encoding.UTF8.GetString(request, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var start = lines[0].Split(' ');
            var http = (HttpWebRequest)WebRequest.Create(_httpUrl + start[1]);
            http.Method = start[0];
            http.ContentType = "application/json";
            if (http.Method != "GET")
                using (var body = http.GetRequestStream())
                    body.Write(request, headerEnd + 4, request.Length - headerEnd - 4);
            var reply = new MemoryStream();
            using (var response = http.GetResponse())
            using (var stream = response.GetResponseStream())
                stream.CopyTo(reply);
            var head = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + reply.Length + "\r\n\r\n");
            var framed = new MemoryStream();
            framed.Write(head, 0, head.Length);
            reply.WriteTo(framed);
            return framed.ToArray();
        }

        private static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j])
                    j++;
                if (j == part.Length)
                    return i;
            }
            return -1;
        }

        /// <summary>One named map with its NAME_io_mutex (guards every access) and NAME_client_mutex (one client at a time).</summary>
        private sealed class Point
        {
            private readonly MemoryMappedFile _map;
            private readonly MemoryMappedViewStream _view;
            private readonly Mutex _io;
            private readonly Mutex _client;

            public Point(string name)
            {
                _map = MemoryMappedFile.CreateNew(name, 8 + MaxChunk);
                _view = _map.CreateViewStream();
                _io = new Mutex(false, name + "_io_mutex");
                _client = new Mutex(false, name + "_client_mutex");
            }

            /// <summary>Gathers the client's chunks up to the last, answers them with handle's reply, and waits for the next.</summary>
            public void Serve(Func<byte[], byte[]> handle)
            {
                var request = new MemoryStream();
                while (true)
                {
                    var head = new byte[8];
                    _io.WaitOne();
                    _view.Seek(0, SeekOrigin.Begin);
                    _view.Read(head, 0, 8);
                    bool ready = head[1] == Ready && head[2] == 1;
                    if (ready)
                    {
                        var data = new byte[BitConverter.ToInt32(head, 4)];
                        _view.Read(data, 0, data.Length);
                        request.Write(data, 0, data.Length);
                        // Ok asks for the next chunk; after the last the client waits, seeing Busy, until the Response
                        SetStatus(head[3] == End ? Busy : Ok);
                    }
                    _io.ReleaseMutex();
                    if (!ready)
                        Thread.Sleep(1);
                    else if (head[3] == End)
                    {
                        byte[] reply;
                        try
                        {
                            reply = handle(request.ToArray());
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("smem: " + e.Message);
                            reply = Encoding.UTF8.GetBytes("HTTP/1.0 500 Error\r\nContent-Length: 0\r\n\r\n");
                        }
                        Reply(reply);
                        request = new MemoryStream();
                    }
                }
            }

            /// <summary>The first chunk goes with status Response, the next ones with Ready, each after the client set Ok.</summary>
            private void Reply(byte[] reply)
            {
                int offset = 0;
                do
                {
                    int count = Math.Min(MaxChunk, reply.Length - offset);
                    _io.WaitOne();
                    _view.Seek(0, SeekOrigin.Begin);
                    _view.Write(new byte[] { 0, offset == 0 ? Response : Ready, 0, offset + count == reply.Length ? End : (byte)0 }, 0, 4);
                    _view.Write(BitConverter.GetBytes(count), 0, 4);
                    _view.Write(reply, offset, count);
                    _io.ReleaseMutex();
                    offset += count;
                    while (offset < reply.Length && Status() != Ok)
                        Thread.Sleep(1);
                }
                while (offset < reply.Length);
            }

            private byte Status()
            {
                _io.WaitOne();
                _view.Seek(1, SeekOrigin.Begin);
                byte status = (byte)_view.ReadByte();
                _io.ReleaseMutex();
                return status;
            }

            private void SetStatus(byte status)
            {
                _view.Seek(1, SeekOrigin.Begin);
                _view.WriteByte(status);
            }
        }
    }
}
