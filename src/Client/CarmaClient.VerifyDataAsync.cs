/*
 * Verifies a detached signature over streamed data by building a raw-verify request with the
 * certificate id and Base64 signature, sending it along with the stream, and turning the
 * response's verifyResult object into a VerifyResult.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.Converters;
using Newtonsoft.Json.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public async Task<VerifyResult> RequestJsonBinStreamOutputVerifyDataAsync(string certId, byte[] signature,
            string hashAlg,
            Stream data, CancellationToken token)
        {
            dynamic req = GetRequestObj(caMode.mode_VerifyRaw, false);
            req.senderCertId = certId;
            req.sendSignData = Convert.ToBase64String(signature);
            req.isAttached = false;
            // A null or empty hashAlg leaves the field off the request instead of sending an empty
            // value.
            if (!string.IsNullOrEmpty(hashAlg)) req.hashAlg = hashAlg;

            var resObj = await RequestJsonBinStreamOutputDataAsync(req, data, token);

            JObject res = resObj.Res["verifyResult"];

            return VerifyResult.ParseDictionary(res.ToDictionaryRecursive());
        }
    }
}
