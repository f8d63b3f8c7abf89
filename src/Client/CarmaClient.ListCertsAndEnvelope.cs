#region
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.Converters;

using System.Threading;
using Newtonsoft.Json.Linq;
using static Briraria.Carma.Cryptography.Client.CarmaClientBase;
#endregion

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient
    {
        // -----------------------------

        /// <summary>
        ///     Lists the certificates returned by the platform for the given request mode.
        /// </summary>
        public async Task<CertInfo[]> ListCertsAsync(caMode mode, byte[] cert,
            CancellationToken token = default(CancellationToken))
        {
            var jreqobj = GetRequestObj(mode, false);

            var jresobj = await RequestJsonBinAsync(jreqobj, cert, token);

            object[] certInfoObjs = ResultArrayToObjectArray(jresobj.Res["certInfos"]);

            var certInfos = certInfoObjs
                .Select(p => CertInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JObject)p)))
                .ToArray();

            return certInfos;
        }

#if CARMA_CRYPTO_ENABLED
        // -----------------------------

        // Common Public CarmaClient API Methods:

        /// <summary>
        ///     Streaming version.
        ///     'recipientCertId' corresponds to the certId of the recipient stored on the platform.
        /// </summary>
        public async Task<Stream> CarmaEnvelopeAsync(string recipientCertId, Stream data,
            CancellationToken token = default(CancellationToken))
        {
            var jreqobj = GetRequestObjStream(caMode.mode_streamencode);

            jreqobj.recipientCertId = recipientCertId;

            var jresobj = await RequestJsonStreamOutputStreamAsync(jreqobj, data, token);

            return jresobj.OutStream;
        }

        /// <summary>
        ///     Streaming version.
        ///     'recipientsCertIds' correspond to the certIds of the recipients stored on the platform.
        /// </summary>
        public async Task<Stream> CarmaEnvelopeAsync(string senderCertId, string[] recipientsCertIds, Stream data,
            CancellationToken token = default(CancellationToken))
        {
            var jreqobj = GetRequestObjStream(caMode.mode_streamencode);

            jreqobj.senderCertId = senderCertId;
            jreqobj.recipientCertIdArrays = recipientsCertIds;

            return (await RequestJsonStreamOutputStreamAsync(jreqobj, data, token).ConfigureAwait(false)).OutStream;
        }
#endif
    }
}
