using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography;
using Newtonsoft.Json;
using Briraria.Carma.Cryptography.Json;
using Newtonsoft.Json.Serialization;
using System.Text;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract class CarmaClientBase
    {
        protected JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new NullToEmptyStringResolver()
        };
        protected string _accessToken = string.Empty;
        protected string _url = "http://127.0.0.1:8080";

        private static readonly int _streamBufferSize = 4 * 1024 * 1024;

        internal async Task<CarmaResponseJsonModel> RequestJsonBinStreamOutputDataAsync(object obj, Stream stream, CancellationToken token, bool finalAfterStreamEnd = true)
        {
            using (var mutilPartContent = new MultipartFormDataContent())
            {
                var jsonContent = new StringContent(JsonConvert.SerializeObject(obj, _settings), Encoding.UTF8, "application/json");
                mutilPartContent.Add(jsonContent, "jsonData");

                var bc = new ByteArrayContent(CryptographyJsonHelper.DCCs[obj.GetType()](obj));
                bc.Headers.ContentType = new MediaTypeHeaderValue("application/compressed");
                mutilPartContent.Add(bc, "name", "test.bin");

                mutilPartContent.Add(new StreamContent(stream, _streamBufferSize), "tt", "sss.t");

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("X-Access-Token", _accessToken);

                    using (var response = await httpClient.PostAsync(_url, mutilPartContent, token))
                    {
                        if (response.StatusCode == HttpStatusCode.OK && response.Content.Headers.ContentType?.MediaType == "application/compressed")
                        {
                            var responseStream = await response.Content.ReadAsStreamAsync();

                            if (finalAfterStreamEnd && stream.CanRead)
                            {
                                stream.Dispose();
                            }

                            return await CryptographyJsonHelper.DCCs[typeof(CarmaResponseJsonModel)](responseStream);
                        }
                        else
                        {
                            var responseString = await response.Content.ReadAsStringAsync();

                            return JsonConvert.DeserializeObject<CarmaResponseJsonModel>(responseString, _settings).UpdateFromHttpResponseMessage(response);
                        }
                    }
                }
            }
        }
    }
}
