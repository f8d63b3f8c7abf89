using Newtonsoft.Json;
using System.IO;
using System;
using System.Threading.Tasks;
 using System.Threading;
using System.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        /// <summary>
        /// Enumerates the certificates stored into a store located at <b>storeAddress</b>
        /// </summary>
        /// <param name="storeAddress">the network address of the store to enumerate the certificates</param>
        /// <returns>an array of the certificates identifier found in the store</returns>
        public async Task<string[]> GetCertIds(CarmaStoreNameAddress storeAddress,CancellationToken token)
        {
            dynamic request = GetRequestObj(caMode.mode_enumcert, streamed: false);
            request.storeAddress = storeAddress;

            var res = await RequestJsonAsync(request, token);
            return ResultArrayToStringArray(res.Res["certificates"]);
        }

        /// <summary>
        /// Sets the certificate to be used as sender certificate of signed messages 
        /// </summary>
        /// <param name="senderCertId">the idetifier of the sender's certificate</param>
        /// <param name="recipientsCertIds">the identifiers of the recipients certificates</param>
        /// <returns>the output stream destination of the next cryptographic operation</returns>
        public async Task<Stream> SetParamsEnDecrypt(string senderCertId, string[] recipientsCertIds, Stream data,CancellationToken token)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamencode);
            request.senderCertId = senderCertId;
            request.recipientCertId = string.Join(";", recipientsCertIds);

            var res = await RequestJsonStreamOutputStreamAsync(request, data, token);
            return res.OutStream;
        }

    }
}
