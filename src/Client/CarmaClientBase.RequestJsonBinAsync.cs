/*
 * Asynchronous counterpart of RequestJsonBin: the body is the UTF-8 JSON descriptor, a zero byte,
 * then the input bytes, and the JSON reply is returned inside a CarmaResponseJsonModel. The
 * descriptor is serialized only after fileDataSize has been set on it, so its header tells the
 * service how many bytes follow the separator.
 */
namespace Briraria.Carma.Cryptography.Client
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using CarmaRequest;
    using Newtonsoft.Json;

    public abstract partial class CarmaClientBase
    {
	    internal async Task<CarmaResponseJsonModel> RequestJsonBinAsync(object obj, byte[] inFileData, CancellationToken token)
        {
            using (var request = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
            {
                if (inFileData != null && inFileData.Length > 0)
                    ((dynamic)obj).fileDataSize = inFileData.Length;
                string resultString;
                using (var requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    var jsonObject = JsonConvert.SerializeObject(obj, _settings);
                    var dataBytes = Encoding.UTF8.GetBytes(jsonObject);
                    // The token is passed to these writes only; opening the streams and reading
                    // the reply do not take it.
                    await requestStream.WriteAsync(dataBytes, 0, dataBytes.Length, token).ConfigureAwait(false);
                    // The zero separator is written even for null or empty input, so a 20-byte
                    // JSON and 5 data bytes give a 26-byte body, and no data gives 21 bytes.
                    await requestStream.WriteAsync(new byte[] { 0 }, 0, 1, token).ConfigureAwait(false);
                    if (inFileData != null)
                        await requestStream.WriteAsync(inFileData, 0, inFileData.Length, token).ConfigureAwait(false);

                    using (var responseStream = await request.GetResponseStreamAsync().ConfigureAwait(false))
                    {
                        using (var resultStream = new StreamReader(responseStream))
                            resultString = await resultStream.ReadToEndAsync().ConfigureAwait(false);
                    }
                }

                var res = JsonConvert.DeserializeObject<dynamic>(resultString);
                // A non-zero errorCode raises NeedCertException with needCertId for
                // CARMA_E_FINDCERT, and CarmaServiceException with errorMessage for any other
                // code.
                if (res["errorCode"] != 0)
                {
                    if (res["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                        throw new NeedCertException(res["needCertId"].ToString());
                    throw new CarmaServiceException(res["errorMessage"].ToString());
                }
                return new CarmaResponseJsonModel { Res = res };
            }
        }
    }
}
