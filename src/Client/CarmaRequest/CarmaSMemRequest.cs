/*
 * Sends one request through a SMemRequest opened on a named point, framed like the pipe transport
 * with an HTTP/1.0-style header. The constructor parses the URL and opens the point, and the
 * caller writes the body into the request stream. The response methods join header and body into
 * one byte array and pass it to Send with true. They then strip the reply header from the single
 * array that comes back and return the rest as a rewound memory stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Briraria.Carma.Cryptography.Client.CarmaRequest
{
    public class CarmaSMemRequest : CarmaRequest
    {
        private string serverName;
        private string pointName = "carma";
        private string localUrl = string.Empty;
        private SMemRequest request = new SMemRequest(false);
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

        public CarmaSMemRequest(string url)
        {
            var protocol = "smem://";

            var urlParts = Regex.Replace(url.ToLowerInvariant(), "^" + protocol, "").Split('/');
            serverName = urlParts[0];

            if (urlParts.Length > 1)
            {
                pointName = urlParts[1];

                if (urlParts.Length > 2)
                {
                    localUrl = string.Join("/", urlParts.Skip(2));
                }
            }

            request.Open(pointName);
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
            var msJson = new MemoryStream();

            // A 10-byte body sent to path 'sign' gives 'POST /sign HTTP/1.0' and 'Content-Length:
            // 10', followed by the machine-name header and the blank line.
            var header = string.Format("{0} {1} HTTP/1.0\r\nContent-Length: {2}\r\nX-Client-Computer-Name: {3}\r\n\r\n",
                this.Method,
                '/'+ localUrl,
                requestStream.Length,
                Environment.MachineName);

            
            var headerBytes = Encoding.UTF8.GetBytes(header);

            // Header and body go out as one contiguous array, so the whole message is built in
            // memory before Send.
            var requestData = new List<byte>();
            requestData.AddRange(headerBytes);            
            requestData.AddRange(requestStream.ToArray());
            requestStream.CloseStream();

            var responseData = request.Send(requestData.ToArray(), true);
            // Only the first 256 bytes are decoded when looking for the header, so the reply
            // header, blank line included, must end within them; otherwise IndexOf returns -1 and
            // Substring throws.
            var headerAndMayBeChunk = Encoding.UTF8.GetString(responseData.Take(responseData.Length < 256 ? responseData.Length : 256).ToArray());

            var headerEndIndex = headerAndMayBeChunk.IndexOf("\r\n\r\n");
            var headerString = headerAndMayBeChunk.Substring(0, headerEndIndex);

            var contentLength = Convert.ToInt32(headerString.Split(new[] { '\r', '\n' }).ToList()
                .Find(p => p.StartsWith("Content-Length")).Split(':')[1]);

            // The body starts right after the header's byte length and runs to the end of the
            // reply, so a 300-byte reply with an 80-byte header yields 220 bytes.
            var headerLen = Encoding.UTF8.GetByteCount(headerString + "\r\n\r\n");
            msJson.Write(responseData, headerLen, responseData.Length - headerLen);

            msJson.Seek(0, SeekOrigin.Begin);
            return msJson;
        }

        public override async Task<Stream> GetResponseStreamAsync()
        {
            requestStream.Seek(0, SeekOrigin.Begin);
            var msJson = new MemoryStream();

            var header = string.Format("{0} /{1} HTTP/1.0\r\nContent-Length: {2}\r\nX-Client-Computer-Name: {3}\r\n\r\n",
                this.Method,
                localUrl,
                requestStream.Length,
                Environment.MachineName);


            var headerBytes = Encoding.UTF8.GetBytes(header);

            var requestData = new List<byte>();
            requestData.AddRange(headerBytes);
            requestData.AddRange(requestStream.ToArray());
            requestStream.CloseStream();

            // Send is called exactly as in the synchronous path; only the write into the result
            // stream is awaited.
            var responseData = request.Send(requestData.ToArray(), true);
            var headerAndMayBeChunk = Encoding.UTF8.GetString(responseData.Take(responseData.Length < 256 ? responseData.Length : 256).ToArray());

            var headerEndIndex = headerAndMayBeChunk.IndexOf("\r\n\r\n");
            var headerString = headerAndMayBeChunk.Substring(0, headerEndIndex);

            var contentLength = Convert.ToInt32(headerString.Split(new[] { '\r', '\n' }).ToList()
                .Find(p => p.StartsWith("Content-Length")).Split(':')[1]);

            var headerLen = Encoding.UTF8.GetByteCount(headerString + "\r\n\r\n");

            await msJson.WriteAsync(responseData, headerLen, responseData.Length - headerLen).ConfigureAwait(false);

            msJson.Seek(0, SeekOrigin.Begin);
            return msJson;
        }

        public override void Dispose()
        {
        }
    }
}
