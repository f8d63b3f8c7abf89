using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        #region Async Web API Call

        /// <summary>
        /// Sends the content of a stream to the service chunk by chunk and
        /// collects the response of the service
        /// </summary>
        /// <param name="obj">Descriptor of method call, updated for each chunk</param>
        /// <param name="stream">The stream holding the data to be sent</param>
        /// <param name="token">Cancellation token of the requests</param>
        /// <param name="finalAfterStreamEnd">Marks the last chunk as final when the stream ends</param>
        /// <returns>The response of the service and its output data</returns>
        internal async Task<CarmaResponseJsonModel> RequestJsonBinStreamOutputDataAsync(dynamic obj, Stream stream, CancellationToken token, bool finalAfterStreamEnd = true)
        {
            dynamic carmaResp = null;
            byte[] fileData = Array.Empty<byte>();

            byte[] buffer = new byte[_streamBufferSize];
            var fileDataSize = 0;
            byte[] readBuffer = new byte[_streamBufferSize];
            var readAmt = 0;
            obj.streamFinalChunk = false;
            readAmt = await stream.ReadAsync(readBuffer, 0, _streamBufferSize);

            do
            {
                Array.Copy(readBuffer, buffer, readAmt);
                fileDataSize = readAmt;
                readAmt = await stream.ReadAsync(readBuffer, 0, _streamBufferSize);

                obj.fileDataSize = fileDataSize;
                if (readAmt == 0 && finalAfterStreamEnd)
                {
                    obj.streamFinalChunk = true;
                }

                byte[] partialResult = await RequestDataChunkAsync(obj, buffer, fileDataSize, token).ConfigureAwait(false);

                int resPartEnd = obj.streamFinalChunk ? Array.IndexOf(partialResult, (byte)0) : -1;

                string json = resPartEnd > -1 ?
                    Encoding.UTF8.GetString(partialResult.Take(resPartEnd).ToArray())   // The json part of the response
                    :
                    Encoding.UTF8.GetString(partialResult);                             // Only json part

                carmaResp = JsonConvert.DeserializeObject<dynamic>(json);

                if (carmaResp["errorCode"] != 0)
                {
                    if (carmaResp["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)    //  CARMA_BE_TYPE_NEED_CERT_ERROR
                    {
                        throw new NeedCertException(carmaResp["needCertId"].ToString());
                    }
                    throw new CarmaServiceException(carmaResp["errorMessage"].ToString());
                }

                if (!obj.streamFinalChunk)
                {
                    obj.streamId = carmaResp["streamId"];
                }
                else if (resPartEnd > -1)
                {
                    long dataSize = Convert.ToInt64(carmaResp["fileDataSize"].ToString());
                    fileData = new byte[dataSize];
                    Array.Copy(partialResult, resPartEnd + 1, fileData, 0, dataSize);
                }
            }
            // There is something more to read...
            while (readAmt > 0);

            return new CarmaResponseJsonModel { Res = carmaResp, OutData = fileData };
        }

        #endregion
    }
}
