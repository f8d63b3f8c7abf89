/*
 * Sends an input stream to the service as a series of requests, one per chunk, and returns the
 * parsed JSON reply of the last one. A look-ahead read tells each request whether its chunk is
 * final, and the streamId of each non-final reply is written into the request object so the next
 * request continues the same stream. Each request body is JSON text, a zero byte and the chunk.
 * Each reply is JSON text, a zero byte and optional output data, which is handed back through
 * outStream after the final reply.
 */
using System.Dynamic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using Newtonsoft.Json.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// The base of the Carma clients: it sends JSON requests, with their data, to the Carma service
    /// over the transport its URL names (HTTP, a named pipe or shared memory) and reads the replies.
    /// </summary>
    public abstract partial class CarmaClientBase
    {
        internal object RequestJsonStreamOutputStream(dynamic obj, Stream inStream, out System.IO.Stream outStream)
        {
            dynamic response = null;
            outStream = null; // this is set only if the final response carries additional data

            byte[] buffer = new byte[_streamBufferSize];
            int outCacheCount = 0;
            byte[] outCache = new byte[_streamBufferSize];
            int inRead = 0;

            obj.streamFinalChunk = false;
            // Read may return fewer bytes than asked, so a chunk is whatever one Read yields, and
            // 0 means end of input; with empty input the loop still sends one final request with
            // no data.
            inRead = inStream.Read(outCache, 0, _streamBufferSize);
            do
            {
                Array.Copy(outCache, buffer, inRead);
                outCacheCount = inRead;

                // need to check EOF and set the flag is needed
                inRead = inStream.Read(outCache, 0, _streamBufferSize);
                // The read just above looks one chunk ahead: if it returns 0, this chunk is
                // flagged final. Example: reads of 4 MiB, 4 MiB, 1 MiB and then 0 give three
                // requests, and only the third is final.
                obj.fileDataSize = outCacheCount;
                if (inRead == 0)
                {
                    obj.streamFinalChunk = true;
                }

                using (var httpRequest = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
                {
                    using (var requestStream = httpRequest.GetRequestStream())
                    {
                        using (var requestStreamWriter = new System.IO.BinaryWriter(requestStream))
                        {
                            // send json request along with the data block
                            string jsonString = JsonConvert.SerializeObject(obj, _settings);
                            requestStreamWriter.Write(Encoding.UTF8.GetBytes(jsonString));
                            // BinaryWriter writes this char in UTF-8 by default, so it is a single
                            // zero byte between the JSON and the chunk.
                            requestStreamWriter.Write((char)0);
                            requestStreamWriter.Write(buffer, 0, outCacheCount);

                            // read http response json string
                            using (var responseStream = httpRequest.GetResponseStream())
                            {
                                List<byte> jsonBuffer = new List<byte>();
                                int bytesPerInRead;
                                long additionalDataIndex = -1;
                                byte[] responseBuffer = new byte[512];
                                byte[] additionalData = new byte[0];
                                int bzero;

                                // Reads 512-byte blocks until the first zero byte. Bytes before it
                                // are JSON, bytes after it in that block begin the output data,
                                // and the rest stays unread in the stream. Example: 100 bytes with
                                // the zero at index 40 give 40 JSON bytes and 59 output bytes.
                                while ((bytesPerInRead = responseStream.Read(responseBuffer, 0, responseBuffer.Length)) > 0)
                                {
                                    bzero = Array.IndexOf(responseBuffer, (byte)0, 0, bytesPerInRead);
                                    if (bzero > -1)
                                    {
                                        additionalData = responseBuffer.Skip(bzero + 1).Take(bytesPerInRead - bzero - 1).ToArray();
                                        jsonBuffer.AddRange(responseBuffer.Take(bzero));
                                        additionalDataIndex = jsonBuffer.Count;
                                        break;
                                    }

                                    jsonBuffer.AddRange(responseBuffer.Take(bytesPerInRead));

                                    responseBuffer = new byte[512];
                                }

                                response = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(jsonBuffer.ToArray()));

                                // A nonzero errorCode throws, except in stream-verify mode when
                                // errorMessage starts with "DONE", which is accepted as a normal
                                // reply.
                                if ((response["errorCode"] != 0) && !((obj.mode == caMode.mode_streamverify) && ((string)response["errorMessage"]).StartsWith("DONE")))
                                {
                                    if (response["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                                    {
                                        throw new NeedCertException(response["needCertId"].ToString());
                                    }
                                    else
                                    {
                                        throw new CarmaServiceException(response["errorMessage"].ToString());
                                    }
                                }

                                // more input chunks follow, keep the stream id for the next request
                                if (!obj.streamFinalChunk)
                                {
                                    obj.streamId = response["streamId"];
                                }
                                else if (additionalDataIndex > -1)
                                {
                                    // fileDataSize of the final reply is the output length; the
                                    // wrapper gets it together with the bytes already read past
                                    // the separator.
                                    long outDataSize = ((JValue)response["fileDataSize"]).ToObject<long>();
                                    // first additional data is separated by a null terminator
                                    // from the next http response/request
                                    outStream = new ResponseDataStream(responseStream, outDataSize, additionalData);
                                }
                            }
                        }
                    }
                }
            } while (inRead > 0);

            return response;
        }
    }
}
