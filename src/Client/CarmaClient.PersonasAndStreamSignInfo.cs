/*
 * Streams data to the service and reads back arrays from the JSON result: certificate strings for
 * a request, or parsed signature info. Each method builds a request object, sends it with the
 * stream, then converts one named result array.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SJson = Newtonsoft.Json.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public async Task<string[]> GetPersonasListAsync(Stream streamData, CancellationToken token)
        {
            dynamic req = GetRequestObj(caMode.mode_getreciplist, false);
#pragma warning disable 618
            var result = await RequestJsonBinStreamOutputDataAsync(req, streamData, token);
            // The returned strings come from the result's "certificates" array.
            return ResultArrayToStringArray(result.Res["certificates"]);
#pragma warning restore 618
        }

        public async Task<SignInfo[]> StreamSignInfoAsync(Stream data, byte[] signature, CancellationToken token)
        {
            dynamic req = GetRequestObjStream(caMode.mode_streamsigninfo);
            if (signature != null)
            {
                req.sendSignData = Convert.ToBase64String(signature);
            }
            // A null or empty signature marks the request attached, while an empty array still
            // sets sendSignData to an empty string.
            req.isAttached = (signature == null || signature.Length == 0);
#pragma warning disable 618
            var result = await RequestJsonBinStreamOutputDataAsync(req, data, token);
            // Each "signInfo" element must be a JObject, which is turned into a nested dictionary
            // before SignInfo parses it.
            return ((object[])ResultArrayToObjectArray(result.Res["signInfo"])).Select(p =>
                SignInfo.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive((SJson.JObject)p))
            ).ToArray();
#pragma warning restore 618
        }
    } // end of CarmaClient class
} // end of namespace Briraria.Carma.Cryptography.Client
