/*
 * Sends one request over HTTP through a single HttpClient that all instances share and that is
 * created on first use. A caller writes the body into the memory stream from GetRequestStream,
 * then calls GetResponseStream or its async form. That call rewinds the stream, wraps it as the
 * request content with the configured method and content type, and sends it. Only the response
 * headers are awaited before returning, so the returned stream reads the body from the connection
 * and works only until Dispose releases the response message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace Briraria.Carma.Cryptography.Client.CarmaRequest
{
    public class CarmaHttpRequest : CarmaRequest
    {
        private HttpRequestMessage httpRequestMsg;
        private HttpResponseMessage httpResponseMsg;
        /// <summary>
        /// Guards the lazy creation so that concurrent first calls still share one client.
        /// </summary>
        private static readonly object lockObj = new object();

        private static HttpClient myHttpClient;
        private static HttpClient MyHttpClient
        {
            get
            {
                lock (lockObj)
                {
                    if (myHttpClient == null)
                    {
                        myHttpClient = new HttpClient();
                    }
                    return myHttpClient;
                }
            }
        }

        /// <summary>
        /// Holds the body the caller writes; it is sent from position zero, so all writes must
        /// finish before the response is requested.
        /// </summary>
        MemoryStream requestStream = new MemoryStream();

        public CarmaHttpRequest(string url, string accessToken)
        {
            this.Method = "POST";
            ContentType = "application/json";
            httpRequestMsg = new HttpRequestMessage { RequestUri = new Uri(url) };
            if (!string.IsNullOrEmpty(accessToken))
            {
                // The token travels in a custom header and is left out when it is null or empty.
                httpRequestMsg.Headers.Add("Carma-Access-Token", accessToken);
            }
        }

        public override string ContentType { get; set; }

        public override string Method { get; set; }

        public override void Dispose()
        {
            if (httpRequestMsg != null)
            {
                httpRequestMsg.Dispose();
            }

            if (httpResponseMsg != null)
            {
                httpResponseMsg.Dispose();
            }
        }

        public override Stream GetRequestStream()
        {
            return requestStream;
        }

        public override Task<Stream> GetRequestStreamAsync()
        {
            return Task.FromResult<Stream>(requestStream);
        }

        public override Stream GetResponseStream()
        {
            try
            {
                // Rewinds because the caller's writes leave the position at the end, and
                // StreamContent sends from the current position, so the body would go out empty.
                requestStream.Seek(0, SeekOrigin.Begin);
                
                httpRequestMsg.Method = new HttpMethod(this.Method);
                httpRequestMsg.Content = new StreamContent(requestStream);
                httpRequestMsg.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(this.ContentType);

                // ResponseHeadersRead completes as soon as the headers arrive, leaving the body
                // unread on the connection for the returned stream.
                var task = MyHttpClient
                    .SendAsync(httpRequestMsg, HttpCompletionOption.ResponseHeadersRead);
                task.Wait();

                httpResponseMsg = task.Result;                

                var streamTask = httpResponseMsg.Content.ReadAsStreamAsync();
                streamTask.Wait();

                return streamTask.Result;
            }
            catch (AggregateException ex)
            {
                // Blocking with Wait wraps failures in AggregateException; rethrowing the inner
                // exception gives callers the underlying error type.
                throw ex.InnerException;
            }
        }

        public override async Task<Stream> GetResponseStreamAsync()
        {
            try
            {
                requestStream.Seek(0, SeekOrigin.Begin);

                httpRequestMsg.Method = new HttpMethod(this.Method);
                httpRequestMsg.Content = new StreamContent(requestStream);
                httpRequestMsg.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(this.ContentType);

                httpResponseMsg = await MyHttpClient
                    .SendAsync(httpRequestMsg, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);

                return await httpResponseMsg.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
