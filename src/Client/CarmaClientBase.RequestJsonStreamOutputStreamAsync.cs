/*
 * Asynchronous form of the chunked stream request, returning the last reply and any output stream
 * in a CarmaResponseJsonModel. The input is read one chunk ahead so that the final request is
 * flagged. Each request is JSON, a zero byte and the chunk, and each reply is split at its first
 * zero byte. The token reaches request writes and response reads, but not the input reads or the
 * calls that open the request and response streams.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using Newtonsoft.Json;


using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        internal async Task<CarmaResponseJsonModel> RequestJsonStreamOutputStreamAsync(dynamic obj, Stream inStream, CancellationToken token)
        {
            dynamic resp = null;
            Stream outStream = null;

            byte[] dataChunk = new byte[_streamBufferSize];
            byte[] dataChunkNext = new byte[_streamBufferSize];
            int bytesCountNext = 0;

            obj.streamFinalChunk = false;
            // A first read of 0 means empty input; the loop still sends one final request with no
            // data.
            bytesCountNext = await inStream.ReadAsync(dataChunkNext, 0, _streamBufferSize);
            do
            {
                Array.Copy(dataChunkNext, dataChunk, bytesCountNext);
                int bytesCount = bytesCountNext;
                bytesCountNext = await inStream.ReadAsync(dataChunkNext, 0, _streamBufferSize);

                obj.fileDataSize = bytesCount;
                // bytesCountNext is the look-ahead read, and 0 there makes this chunk final.
                // Example: reads of 3 MiB and then 0 send a single final request of 3 MiB.
                if (bytesCountNext == 0)
                {
                    obj.streamFinalChunk = true;
                }


                using (var req = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
                {
                    using (var requestStream = await req.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        string jsonString = JsonConvert.SerializeObject(obj, _settings);
                        var jsonData = Encoding.UTF8.GetBytes(jsonString);
                        await requestStream.WriteAsync(jsonData, 0, jsonData.Length, token).ConfigureAwait(false);
                        // A one-byte zero array separates the JSON from the chunk.
                        await requestStream.WriteAsync(new byte[1], 0, 1, token).ConfigureAwait(false);
                        await requestStream.WriteAsync(dataChunk, 0, bytesCount, token).ConfigureAwait(false);

                        using (var responseStream = await req.GetResponseStreamAsync().ConfigureAwait(false))
                        {
                            List<byte> responseJsonData = new List<byte>();
                            long dataOffset = -1;

                            byte[] respBytesBuffer = new byte[512];

                            byte[] outDataPreload = Array.Empty<byte>();

                            while (true)
                            {
                                int bytesRead = await responseStream.ReadAsync(respBytesBuffer, 0, respBytesBuffer.Length, token).ConfigureAwait(false);
                                if (bytesRead == 0) break;

                                // The first zero byte ends the JSON. Bytes after it in this block
                                // are preloaded output data, and the rest is left in the stream
                                // for ResponseDataStream. Example: 512 bytes read with the zero at
                                // index 500 give 11 preloaded bytes.
                                int dataStartIndex = Array.IndexOf(respBytesBuffer, (byte)0, 0, bytesRead);
                                if (dataStartIndex > -1)
                                {
                                    outDataPreload = respBytesBuffer.Skip(dataStartIndex + 1).Take(bytesRead - dataStartIndex - 1).ToArray();
                                    responseJsonData.AddRange(respBytesBuffer.Take(dataStartIndex));
                                    dataOffset = responseJsonData.Count;
                                    break;
                                }
                                else
                                {
                                    responseJsonData.AddRange(respBytesBuffer.Take(bytesRead));
                                }
                            }
                            resp = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(responseJsonData.ToArray()));


                            // Same error rule as the synchronous method: stream-verify replies
                            // whose message starts with "DONE" pass despite a nonzero code.
                            if (resp["errorCode"] != 0 &&
                                !(obj.mode == caMode.mode_streamverify && ((string)resp["errorMessage"]).StartsWith("DONE")))
                            {
                                if (resp["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                                {
                                    throw new NeedCertException(resp["needCertId"].ToString());
                                }
                                throw new CarmaServiceException(resp["errorMessage"].ToString());
                            }

                            if (!obj.streamFinalChunk)
                            {
                                obj.streamId = resp["streamId"];
                                // In a do-while, continue jumps to the loop test; bytesCountNext
                                // is nonzero for a non-final chunk, so the next request goes out
                                // carrying this streamId.
                                continue;
                            }

                            // Only the final reply can yield an output stream, and only if that
                            // reply had a zero separator.
                            if (dataOffset > -1)
                            {
                                long postDataSize = ((JValue)resp["fileDataSize"]).ToObject<long>();
                                outStream = new ResponseDataStream(responseStream, postDataSize, outDataPreload);
                            }
                        }
                    }
                }
            } while (bytesCountNext > 0);

            return new CarmaResponseJsonModel
            {
                Res = resp,
                OutStream = outStream
            };
        }
    }
}
