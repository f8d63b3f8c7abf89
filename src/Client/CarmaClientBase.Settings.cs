/*
 * Shared request state: Newtonsoft settings with NullToEmptyStringResolver for serializing request
 * objects, the token and URL each request is created with, and the chunk size of streamed uploads
 * (4,194,304 bytes).
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Text;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        protected JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new NullToEmptyStringResolver()
        };
        protected string _accessToken = string.Empty;
        protected string _url = DefaultUrl;

        private static readonly int _streamBufferSize = 4 * 1024 * 1024;
    }
}
