/*
 * Sends one request over a named pipe as a minimal HTTP/1.0 exchange. The constructor parses the
 * URL and connects at once, and the caller then writes the body into the request stream.
 * GetResponseStream or its async form writes a header block and the body, reads the reply, takes
 * Content-Length from the reply header and gathers the body bytes into a new memory stream. The
 * pipe is closed after the reply, so each instance carries one request.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Briraria.Carma.Cryptography.Client.CarmaRequest
{
    public class CarmaPipeRequest : CarmaRequest
    {
        private NamedPipeClientStream pipeClient;
        /// <summary>
        /// For a POST to path 'sign' with a 10-byte body this yields 'POST /sign HTTP/1.0',
        /// 'Content-Length: 10', the machine-name header and an empty line; the length is counted
        /// in bytes.
        /// </summary>
        private const string headerFormat = "{0} {1} HTTP/1.0\r\nContent-Length: {2}\r\nX-Client-Computer-Name: {3}\r\n\r\n";



        /// <summary>
        /// Chunk size for copying and reading; the whole reply header must arrive within the first
        /// read.
        /// </summary>
        int ioBufferSize = 32768;
        /// <summary>
        /// Milliseconds the constructor waits for the server before Connect throws.
        /// </summary>
        int connectTimeout = 4000;
        private string pipeName = "carma";
        private string serverName = ".";
        private string localUrl = string.Empty;
        /// <summary>
        /// Ignores Close, so disposing a writer wrapped around it keeps the body readable;
        /// CloseStream frees it after sending.
        /// </summary>
        MemoryStreamUnclosable requestStream = new MemoryStreamUnclosable();

        private string contentType = "application/json";
        private string method = "POST";

        public override string ContentType
        {
            get
            {
                return contentType;
            }

            set
            {
                contentType = value;
            }
        }

        public override string Method
        {
            get
            {
                return method;
            }

            set
            {
                method = value;
            }
        }

        public CarmaPipeRequest(string url)
        {
            var protocol = "pipe://";

            var urlParts = Regex.Replace(url.ToLowerInvariant(), "^" + protocol, "").Split('/');
            serverName = urlParts[0];

            if (urlParts.Length > 1)
            {
                pipeName = urlParts[1];

                if (urlParts.Length > 2)
                {
                    localUrl = string.Join("/", urlParts.Skip(2));
                }
            }

            if (serverName == "localhost")
            {
                serverName = ".";
            }

            pipeClient = new NamedPipeClientStream(
                serverName,
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.None);

            // Connects eagerly, so an unreachable server makes the constructor throw once
            // connectTimeout has passed.
            pipeClient.Connect(connectTimeout);
        }


        public override Stream GetRequestStream()
        {
            return this.requestStream;
        }

        public override Task<Stream> GetRequestStreamAsync()
        {
            return Task.FromResult<Stream>(requestStream);
        }

        public override Stream GetResponseStream()
        {
            requestStream.Seek(0, SeekOrigin.Begin);

            var header = string.Format(
                CarmaPipeRequest.headerFormat,
                this.Method,
                '/' + localUrl,
                requestStream.Length,
                Environment.MachineName);

            var headerBytes = Encoding.UTF8.GetBytes(header);

            pipeClient.Write(headerBytes, 0, headerBytes.Length);

            requestStream.CopyTo(this.pipeClient, ioBufferSize);

            requestStream.CloseStream();

            var buff = new byte[ioBufferSize];
            var count = pipeClient.Read(buff, 0, ioBufferSize);
            var headerAndMayBeChunk = Encoding.UTF8.GetString(buff); 


            var headerEndIndex = headerAndMayBeChunk.IndexOf("\r\n\r\n");
            var headerString = headerAndMayBeChunk.Substring(0, headerEndIndex);

            
            // Content-Length comes from the first header line that starts with that name,
            // converted from the text after ':'; without such a line Find returns null and the
            // call throws.
            var contentLength = Convert.ToInt32(headerString.Split(new[] { '\r', '\n' }).ToList()
                .Find(p => p.StartsWith("Content-Length")).Split(':')[1]);

            // The header block's byte length marks where the body starts in the buffer: a 120-byte
            // first read with a 75-byte header block leaves 45 body bytes to copy.
            var headerLen = Encoding.UTF8.GetByteCount(headerString + "\r\n\r\n");
            var msJson = new MemoryStream();

            msJson.Write(buff, headerLen, count - headerLen);
            // Keeps reading until the body reaches Content-Length or a read returns zero bytes.
            while (msJson.Length < contentLength && count != 0)
            {
                count = pipeClient.Read(buff, 0, ioBufferSize);
                msJson.Write(buff, 0, count);
            }

            pipeClient.Close();
            msJson.Seek(0, SeekOrigin.Begin);

            return msJson;
        }

        public override async Task<Stream> GetResponseStreamAsync()
        {
            requestStream.Seek(0, SeekOrigin.Begin);

            var header = string.Format("{0} /{1} HTTP/1.0\r\nContent-Length: {2}\r\nX-Client-Computer-Name: {3}\r\n\r\n",
                this.Method,
                localUrl,
                requestStream.Length,
                Environment.MachineName);

            var headerBytes = Encoding.UTF8.GetBytes(header);

            await pipeClient.WriteAsync(headerBytes, 0, headerBytes.Length).ConfigureAwait(false);
            await requestStream.CopyToAsync(this.pipeClient, ioBufferSize).ConfigureAwait(false);
            requestStream.CloseStream();

            var buffer = new byte[ioBufferSize];
            var length = await pipeClient.ReadAsync(buffer, 0, ioBufferSize).ConfigureAwait(false);
            var headerAndMayBeChunk = Encoding.UTF8.GetString(buffer, 0, length);
           
            var headerEndIndex = headerAndMayBeChunk.IndexOf("\r\n\r\n");
            var headerString = headerAndMayBeChunk.Substring(0, headerEndIndex);
            var headers = headerString.Split(new[] { '\r', '\n' }).ToList();

            var contentLength = Convert.ToInt32(headers.Find(p => p.StartsWith("Content-Length")).Split(':')[1]);
            var headerLen = Encoding.UTF8.GetByteCount(headerString + "\r\n\r\n");
            var msJson = new MemoryStream();
            await msJson.WriteAsync(buffer, headerLen, length - headerLen).ConfigureAwait(false);

            // A zero-byte read means the server closed the pipe, and the loop stops with whatever
            // body has arrived.
            while(msJson.Length < contentLength)
            {
                length = await pipeClient.ReadAsync(buffer, 0, ioBufferSize).ConfigureAwait(false);
                if(length == 0)
                {
                    break;
                }

                await msJson.WriteAsync(buffer, 0, length).ConfigureAwait(false);
            }

            pipeClient.Close();
            msJson.Seek(0, SeekOrigin.Begin);

            return msJson;
        }

        public override void Dispose()
        {
        }
    }
}
