// The replacement of the Carma service for Security: the HTTP and named-pipe transports.
using System.IO.Pipes;
using System.Net;
using System.Text;

namespace CarmaService
{
    public sealed class CarmaServer : IDisposable
    {
        private readonly int _port;
        private readonly string _pipeName;
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public CarmaServer(int port = 8080, string pipeName = "carma")
        {
            _port = port;
            // A Windows pipe name ignores case, and the client lower-cases its URL.
            _pipeName = pipeName.ToLowerInvariant();
        }

        public Dispatcher Dispatcher { get; } = new Dispatcher();

        public void Start()
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            Task.Run(HttpLoop);
            Task.Run(PipeLoop);
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Close();
        }

        private async Task HttpLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (_stop.IsCancellationRequested || !_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => ServeHttp(context));
            }
        }

        private void ServeHttp(HttpListenerContext context)
        {
            try
            {
                using var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                // ReciveDocumentAsync (mode_recive_file) posts a multipart form: the answer is the document received
                bool form = context.Request.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) == true;
                var reply = form ? Dispatcher.ReceiveFile(context.Request.ContentType, body.ToArray())
                    : Dispatcher.Handle(body.ToArray(), context.Request.HttpMethod);
                context.Response.ContentType = form ? "application/octet-stream" : "application/json";
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("HTTP: " + e.Message);
                context.Response.Abort();
            }
        }

        private async Task PipeLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    if (_stop.IsCancellationRequested)
                        return;
                    continue;
                }
                _ = Task.Run(() => ServePipe(pipe));
            }
        }

        /// <summary>One request per connection: "METHOD /path HTTP/1.0" header with Content-Length, then the body.</summary>
        private void ServePipe(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    var received = new MemoryStream();
                    var buffer = new byte[32768];
                    int headerEnd = -1, count;
                    while (headerEnd < 0 && (count = pipe.Read(buffer)) > 0)
                    {
                        received.Write(buffer, 0, count);
                        headerEnd = received.GetBuffer().AsSpan(0, (int)received.Length).IndexOf("\r\n\r\n"u8);
                    }
                    if (headerEnd < 0)
                        return;
                    var lines = Encoding.UTF8.GetString(received.GetBuffer(), 0, headerEnd).Split("\r\n");
                    string method = lines[0].Split(' ')[0];
                    int length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        .Select(l => int.Parse(l.Substring(15).Trim())).FirstOrDefault();
                    var body = new MemoryStream();
                    body.Write(received.GetBuffer(), headerEnd + 4, (int)received.Length - headerEnd - 4);
                    while (body.Length < length && (count = pipe.Read(buffer)) > 0)
                        body.Write(buffer, 0, count);

                    var reply = Dispatcher.Handle(body.ToArray(), method);
                    var header = Encoding.UTF8.GetBytes($"HTTP/1.0 200 OK\r\nContent-Type: application/json\r\nContent-Length: {reply.Length}\r\n\r\n");
                    pipe.Write(header.Concat(reply).ToArray());
                    pipe.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Pipe: " + e.Message);
                }
            }
        }
    }
}
