/*
 * Sends certificates to the platform and turns the JSON reply into certificate info objects, and
 * posts a document to a given URI. Set2Async and SetAttrCert each build a request with
 * GetRequestObj, send it with the certificate bytes through RequestJsonBinAsync, and convert the
 * returned JObject through SJsonConverter.ToDictionaryRecursive into a ParseDictionary call.
 * ReciveDocumentAsync instead uses its own HttpClient: the serialized request travels in a header
 * and the data in a multipart form, and the raw response body is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public async Task<CertInfo[]> Set2Async(byte[] cert,
            CancellationToken token)
        {
            var req = this.GetRequestObj(caMode.mode_setcert2, false);
            // The result is dynamic so that Res can be indexed without knowing the concrete
            // response type.
            dynamic res = await this.RequestJsonBinAsync(req, cert, token);
            var carr = (object[])ResultArrayToObjectArray(
                res.Res[JsonTokens.certInfos.ToString()]);

            // Each array element is cast to JObject, so a non-object element throws
            // InvalidCastException.
            return carr.Select(p => CertInfo.ParseDictionary(
                SJsonConverter.ToDictionaryRecursive((JObject)p))).ToArray();
        }
        
        /// <summary>
        /// put an attribute certificate on the server
        /// </summary>
        public async Task<AttrCertInfo> SetAttrCert(byte[] cert,
            CancellationToken token)
        {
            var req = this.GetRequestObj(caMode.mode_parseAttrCert, false);
            dynamic res = await this.RequestJsonBinAsync(req, cert, token);
            // The attrCertInfo token must be a JObject; the cast fails on any other token.
            var arg = SJsonConverter.ToDictionaryRecursive(
                (JObject)res.Res[JsonTokens.attrCertInfo.ToString()]);

            return AttrCertInfo.ParseDictionary(arg);
        }

        /// <summary>
        /// Recive Document
        /// </summary>
        public async Task<Stream> ReciveDocumentAsync(CertInclude certInclude,
            bool isAttached, byte[] signature, string cert, string comment,
            string uri, Stream data, CancellationToken token)
        {            
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");

            var request = this.GetRequestObj(caMode.mode_recive_file);
            string requestString = JsonConvert.SerializeObject(request);
            // The request object is carried in a header named after JsonTokens.request, not in the
            // body.
            client.DefaultRequestHeaders.Add(JsonTokens.request.ToString(),
                requestString);

            var content = new MultipartFormDataContent();
            // The whole data stream is read into memory before the POST; the form part name comes
            // from JsonTokens.file.
            content.Add(new ByteArrayContent(Helpers.DataStreamHelper.ReadAllBytes(data)),
                JsonTokens.file.ToString());

            HttpResponseMessage responseMessage =
                await client.PostAsync(uri, content);

            // The stream is returned unparsed, so the caller owns it and must dispose it.
            var resStream = await responseMessage.Content
                .ReadAsStreamAsync();

            return resStream;
        }

        response GetResponseObjFromStream(Stream s)
        {
            // Reads the entire stream as text before deserializing.
            return JsonConvert.DeserializeObject<response>(
                new StreamReader(s).ReadToEnd());
        }
    }
}
