/*
 * Asynchronous version of RequestJsonBinOutputData: it sends the JSON descriptor, adding a zero
 * byte and the input bytes only when there is input, buffers the whole reply, and returns the JSON
 * header in Res and the bytes after the first zero in OutData. Error codes are mapped to
 * exceptions the same way as in the other request helpers.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using Newtonsoft.Json;


namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {

        internal async Task<CarmaResponseJsonModel> RequestJsonBinOutputDataAsync(dynamic obj, byte[] inFileData, CancellationToken token)
        {
            using (CarmaRequest.CarmaRequest carmaRequest = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
            {
                if (inFileData != null && inFileData.Length > 0)
                {
                    // This sets fileDataSize on the caller's descriptor, so the change stays
                    // visible after the call.
                    obj.fileDataSize = inFileData.Length;
                }
                byte[] response;
                using (Stream requestStream = await carmaRequest.GetRequestStreamAsync().ConfigureAwait(false))
                {

                    string str = JsonConvert.SerializeObject(obj, _settings);
                    byte[] bytes = Encoding.UTF8.GetBytes(str);
                    await requestStream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
                    if (inFileData != null && inFileData.Length > 0)
                    {
                        // new byte[1] holds a single zero byte, the separator between the JSON and
                        // the binary input.
                        await requestStream.WriteAsync(new byte[1], 0, 1, token).ConfigureAwait(false);
                        await requestStream.WriteAsync(inFileData, 0, inFileData.Length, token).ConfigureAwait(false);
                    }
                    using (Stream responseStream = await carmaRequest.GetResponseStreamAsync().ConfigureAwait(false))
                    using (MemoryStream memstream = new MemoryStream())
                    {
                        // CopyToAsync gets no token, so cancellation reaches only the request
                        // writes, not the reading of the reply.
                        await responseStream.CopyToAsync(memstream).ConfigureAwait(false);
                        response = memstream.ToArray();
                    }
                }

                // The first zero byte ends the JSON header; with none, the whole reply is parsed
                // as JSON and Skip below yields an empty payload. For a 12-byte header, a zero and
                // 4 bytes, the index is 12 and OutData holds 4 bytes.
                int output_start_index = Array.IndexOf(response, (byte)0);
                if (output_start_index == -1)
                {
                    output_start_index = response.Length;
                }

                dynamic res = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(response.Take(output_start_index).ToArray()));
                if (res["errorCode"] != 0)
                {
                    if (res["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                        throw new NeedCertException(res["needCertId"].ToString());
                    throw new CarmaServiceException(res["errorMessage"].ToString());
                }
                // fileDataSize is read only after the error check, so failed replies are never
                // asked for it.
                int fileDataSize = res["fileDataSize"];
                byte[] data = response.Skip(output_start_index + 1).ToArray();
                // A payload shorter than the declared fileDataSize raises CarmaServiceException; a
                // longer one is returned whole, trailing bytes included.
                if (fileDataSize > data.Length)
                    throw new CarmaServiceException("Отсутствуют данные для обработки");
                return new CarmaResponseJsonModel()
                {
                    Res = res,
                    OutData = data,
                };
            }
        }
    }
}
