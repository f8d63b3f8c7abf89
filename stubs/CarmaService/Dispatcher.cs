// The replacement of the Carma service for Security: request framing, streamed chunks and the mode table.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CarmaService
{
    public partial class Dispatcher
    {
        public const string Version = "56.0.96";
        public const int GeneralError = 0x3EE5;

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private readonly Dictionary<int, ModeHandler> _handlers = new Dictionary<int, ModeHandler>();
        private readonly Dictionary<long, MemoryStream> _streams = new Dictionary<long, MemoryStream>();
        private long _lastStreamId;

        /// <summary>The stream modes gather chunks; the others take their one request as it comes.</summary>
        private static readonly HashSet<int> StreamModes = new HashSet<int> { 31, 33, 41, 52, 53, 54, 55, 59, 63, 64, 68, 79 };

        public CertStores Stores { get; } = new CertStores();

        public Dispatcher()
        {
            RegisterCertModes(_handlers);
            RegisterCmsModes(_handlers);
            RegisterCryptoModes(_handlers);
        }

        partial void RegisterCmsModes(Dictionary<int, ModeHandler> h);

        partial void RegisterCryptoModes(Dictionary<int, ModeHandler> h);

        /// <summary>One whole request body in, one whole reply body out.</summary>
        public byte[] Handle(byte[] body, string httpMethod)
        {
            if (string.Equals(httpMethod, "GET", StringComparison.OrdinalIgnoreCase) || body.Length == 0)
                return Reply(new JObject { ["carmaVersion"] = Version }, null);
            try
            {
                int zero = Array.IndexOf(body, (byte)0);
                int start = body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF ? 3 : 0;
                string text = Encoding.UTF8.GetString(body, start, (zero < 0 ? body.Length : zero) - start);
                var json = JsonConvert.DeserializeObject<JObject>(text, JsonSettings);
                var data = zero < 0 ? Array.Empty<byte>() : body.AsSpan(zero + 1).ToArray();
                var request = new ModeRequest { Mode = (int)json["mode"], Json = json, Data = data };
                if (StreamModes.Contains(request.Mode))
                {
                    // A chunk without a streamId starts a new stream.
                    long id = json["streamId"] is JValue { Type: not JTokenType.Null } streamId ? (long)streamId : 0;
                    if (json["streamFinalChunk"]?.Value<bool>() == false)
                        return Reply(new JObject { ["streamId"] = Append(id, data) }, null);
                    request.Data = Finish(id, data);
                }
                if (!_handlers.TryGetValue(request.Mode, out var handler))
                    throw new ServiceFault(GeneralError, $"Mode {request.Mode} is not supported.");
                var reply = handler(request);
                return Reply(reply.Json, reply.Data);
            }
            catch (ServiceFault fault)
            {
                var json = new JObject { ["errorCode"] = fault.Code, ["errorMessage"] = fault.Message };
                if (fault.NeedCertId != null)
                    json["needCertId"] = fault.NeedCertId;
                return Reply(json, null);
            }
            catch (Exception e)
            {
                return Reply(new JObject { ["errorCode"] = GeneralError, ["errorMessage"] = e.Message }, null);
            }
        }

        private long Append(long id, byte[] data)
        {
            lock (_streams)
            {
                if (id == 0)
                {
                    do id = ++_lastStreamId;
                    while (_streams.ContainsKey(id));
                }
                if (!_streams.ContainsKey(id))
                    _streams[id] = new MemoryStream();
                _streams[id].Write(data);
                return id;
            }
        }

        private byte[] Finish(long id, byte[] data)
        {
            lock (_streams)
            {
                if (!_streams.Remove(id, out var buffer))
                    return data;
                buffer.Write(data);
                return buffer.ToArray();
            }
        }

        private static byte[] Reply(JObject json, byte[] data)
        {
            var reply = new JObject { ["errorCode"] = 0, ["errorMessage"] = "" };
            reply.Merge(json);
            if (data != null)
                reply["fileDataSize"] = data.Length;
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            return data == null ? bytes : bytes.Concat(new byte[] { 0 }).Concat(data).ToArray();
        }
    }
}
