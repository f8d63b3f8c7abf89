/*
 * Sends a call descriptor to the service as a plain JSON body on a new request and returns the
 * parsed reply wrapped in a CarmaResponseJsonModel. The body is serialized with the shared
 * _settings, then written and flushed, and the whole reply is read back as text. A non-zero
 * errorCode in the reply becomes a NeedCertException when it equals CARMA_E_FINDCERT and a
 * CarmaServiceException otherwise, so callers only get successful replies back.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.CarmaRequest;
using Newtonsoft.Json;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        #region 内部HTTP请求函数

        /// <summary>
        /// No binary part is written, so only Res is filled in the returned model.
        /// </summary>
        internal async Task<CarmaResponseJsonModel> RequestJsonAsync(
            object obj,
            CancellationToken cancellationToken)
        {
            using (var carmaRequest = CarmaRequest.CarmaRequest.Create(_url, _accessToken))
            {
                #region 发起请求,等待接收响应

                string responsebodystring;
                using (var requestStream = await carmaRequest.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    using (var streamWriter = new StreamWriter(requestStream))
                    {
                        // Serialization and write failures are rethrown as CarmaServiceException
                        // carrying only the original message, so the original exception type and
                        // stack trace are not kept.
                        try
                        {
                            string query = JsonConvert.SerializeObject(obj, _settings);
                            await streamWriter.WriteAsync(query).ConfigureAwait(false);
                            await streamWriter.FlushAsync().ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            throw new CarmaServiceException(e.Message);
                        }

                        // The response is requested inside the writer's using block and after the
                        // flush, so the full JSON body has already been pushed out when the reply
                        // is awaited.
                        using (var responseStream = await carmaRequest.GetResponseStreamAsync().ConfigureAwait(false))
                        {
                            using (var streamReader = new StreamReader(responseStream))
                            {
                                responsebodystring = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }

                #endregion

                #region 接收到相应的响应体,进行解析

                dynamic responsebodyobj = JsonConvert.DeserializeObject<dynamic>(responsebodystring);
                if (responsebodyobj["errorCode"] != 0)
                {
                    // CARMA_E_FINDCERT is singled out so the caller learns, through needCertId,
                    // which certificate the service lacks.
                    if (responsebodyobj["errorCode"] == CarmaServiceException.CARMA_E_FINDCERT)
                    {
                        throw new NeedCertException(responsebodyobj["needCertId"].ToString());
                    }

                    throw new CarmaServiceException(responsebodyobj["errorMessage"].ToString());
                }

                #endregion

                return new CarmaResponseJsonModel {Res = responsebodyobj};
            }
        }

        #endregion
    }
}
