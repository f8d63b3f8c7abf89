/*
 * Exchanges requests with a Carma service at _url, authorized by _accessToken and serialized with
 * the shared _settings. Each call opens a fresh CarmaRequest, writes its whole body to the request
 * stream and then reads the complete response. The binary calls send a JSON header, then one zero
 * byte, then raw data, and return the response bytes unparsed. The JSON call sends only serialized
 * JSON, parses the reply dynamically and turns a nonzero errorCode into an exception.
 */
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        public const string DefaultUrl = "http://127.0.0.1:8080";

        /// <summary>
        /// The body is the UTF-8 JSON of obj, a zero byte and then the first bytesCount bytes of
        /// dataChunk; the zero byte separates the JSON header from the payload.
        /// </summary>
        private byte[] RequestDataChunk(object obj, byte[] dataChunk, int bytesCount)
        {
            using (CarmaRequest.CarmaRequest request = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
            using (Stream stream = request.GetRequestStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                var json = JsonConvert.SerializeObject(obj, _settings);
                writer.Write(Encoding.UTF8.GetBytes(json));
                // A char written through BinaryWriter's default UTF-8 encoding becomes the single
                // byte 0x00, the same separator the async version writes.
                writer.Write('\0');
                writer.Write(dataChunk, 0, bytesCount);


                using (Stream responseStream = request.GetResponseStream())
                using (MemoryStream memStream = new MemoryStream())
                {
                    // The entire response is buffered in memory before being returned as one
                    // array.
                    responseStream.CopyTo(memStream);
                    return memStream.ToArray();
                }
            }
        }

        private async Task<byte[]> RequestDataChunkAsync(object obj, byte[] dataChunk, int bytesCount, CancellationToken cancellationToken)
        {
            using (CarmaRequest.CarmaRequest carmaRequest = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
            using (Stream requestStream = await carmaRequest.GetRequestStreamAsync().ConfigureAwait(false))
            {
                var json = JsonConvert.SerializeObject(obj, _settings);

                byte[] bytes = Encoding.UTF8.GetBytes(json);
                await requestStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
                // A one-element new byte array holds a single zero, so this is the same separator
                // byte as in the synchronous path.
                await requestStream.WriteAsync(new byte[1], 0, 1, cancellationToken).ConfigureAwait(false);
                await requestStream.WriteAsync(dataChunk, 0, bytesCount, cancellationToken).ConfigureAwait(false);

                using (Stream responseStream = await carmaRequest.GetResponseStreamAsync().ConfigureAwait(false))
                using (MemoryStream memStream = new MemoryStream())
                {
                    // The cancellation token is not passed here, so it only affects the three
                    // writes, not reading the response.
                    await responseStream.CopyToAsync(memStream).ConfigureAwait(false);
                    return memStream.ToArray();
                }
            }
        }

        protected dynamic RequestJson(dynamic obj)
        {
            string result = null;
            using (CarmaRequest.CarmaRequest request = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
            {
                using (Stream stream = request.GetRequestStream())
                using (StreamWriter sw = new StreamWriter(stream))
                {
                    try
                    {
                        string json = JsonConvert.SerializeObject(obj, _settings);
                        sw.Write(json);
                        sw.Flush();
                    }
                    catch (Exception ex)
                    {
                        // Only the message of a serialization or write failure is kept in the
                        // rethrown exception.
                        throw new CarmaServiceException(ex.Message);
                    }

                    using (Stream responseStream = request.GetResponseStream())
                    using (StreamReader sr = new StreamReader(responseStream))
                    {
                        result = sr.ReadToEnd();
                    }
                }
                dynamic resultObj = JsonConvert.DeserializeObject<dynamic>(result);


                // A reply whose errorCode equals CARMA_E_FINDCERT raises NeedCertException with
                // its needCertId; any other nonzero code raises CarmaServiceException with
                // errorMessage.
                if (resultObj["errorCode"] != 0)
                {
                    if (resultObj["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                        throw new NeedCertException(resultObj["needCertId"].ToString());

                    throw new CarmaServiceException(resultObj["errorMessage"].ToString());
                }

                return resultObj;
            }
        }
    }
}
