using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Http;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase : IDisposable
    {
        /// <summary>Each request opens and closes its own connection: nothing is held between calls.</summary>
        public void Dispose() { }

        internal dynamic RequestJsonBinStreamOutputData(dynamic obj, Stream stream, ref byte[] outData, bool finalAfterStreamEnd = true)
        {
            dynamic res = null; //Request JSON
            byte[] cBuff = new byte[_streamBufferSize];
            int cBuffSize = 0;
            byte[] cData = new byte[_streamBufferSize];
            int cSizeRead = 0;
            //Receive main data and stream output
            obj.streamFinalChunk = false;
            cSizeRead = stream.Read(cData, 0, _streamBufferSize);
            do
            {
                Array.Copy(cData, cBuff, cSizeRead);
                cBuffSize = cSizeRead;
                //Read ahead to detect the last chunk
                cSizeRead = stream.Read(cData, 0, _streamBufferSize);
                obj.fileDataSize = cBuffSize; // Send data size
                //File last chunk indicator
                if (cSizeRead == 0 & finalAfterStreamEnd) obj.streamFinalChunk = true;
                byte[] responseBytes = RequestDataChunk(obj, cBuff, cBuffSize); //Send chunk
                //if last JSON is followed by binary data...
                int lastJsonIndex = -1;
                if (obj.streamFinalChunk == true)
                {
                    //...find terminator in bytes
                    lastJsonIndex = Array.IndexOf(responseBytes, (byte)0);
                }
                string respString;
                if (lastJsonIndex > -1)
                {
                    respString = Encoding.UTF8.GetString(responseBytes.Take(lastJsonIndex).ToArray());
                }
                else
                {
                    respString = Encoding.UTF8.GetString(responseBytes);
                }
                res = Newtonsoft.Json.JsonConvert.DeserializeObject(respString);
                if (res["errorCode"] != 0) //Parse JSON and detect success
                {
                    //Exception if not successful
                    if (res["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                    {
                        throw new NeedCertException(res["needCertId"].ToString());
                    }
                    else
                    {
                        throw new CarmaServiceException(res["errorMessage"].ToString());
                    }
                }
                else if (!obj.streamFinalChunk)
                {
                    //Keep stream id for next chunk
                    obj.streamId = res["streamId"];
                }
                else if (lastJsonIndex > -1)
                {
                    //Copy binary data
                    long dataSize = long.Parse(res["fileDataSize"].ToString()); //Get output data size
                    outData = new byte[dataSize];
                    Array.Copy(responseBytes, lastJsonIndex + 1, outData, 0, dataSize);
                }
            }
            while (cSizeRead > 0);

            return res;
        }
    }
}
