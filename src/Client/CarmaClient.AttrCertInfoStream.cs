/*
 * Fetches attribute-certificate details asynchronously: the certificate bytes travel inside the
 * JSON request, and the reply's attrCertInfo object is converted to a dictionary and parsed into
 * an AttrCertInfo.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SJson = Newtonsoft.Json.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public async Task<AttrCertInfo> GetAttrCertInfoStreamAsync(byte[] cert, CancellationToken token)
        {
            dynamic req = GetRequestObj(caMode.mode_getAttrCertInfo);
            req.cert = cert;
#pragma warning disable 618
            // Stream.Null supplies an empty data body, because the certificate is already carried
            // in req.cert.
            var result = await RequestJsonBinStreamOutputDataAsync(req, Stream.Null, token);
            return AttrCertInfo.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive((SJson.JObject)result.Res["attrCertInfo"]));
#pragma warning restore 618
        }
    } // end of CarmaClient class
} // end of namespace Briraria.Carma.Cryptography.Client
