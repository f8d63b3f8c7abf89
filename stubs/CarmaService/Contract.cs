// The replacement of the Carma service for Security: the types that the transports, the dispatcher
// and the mode handlers share.
using Newtonsoft.Json.Linq;

namespace CarmaService
{
    /// <summary>One whole request: its JSON and, for streamed modes, all chunks' data joined.</summary>
    public sealed class ModeRequest
    {
        public int Mode;
        public JObject Json;
        public byte[] Data = Array.Empty<byte>();
    }

    /// <summary>A reply: JSON (errorCode/errorMessage are added by the dispatcher) and, for byte results, data.</summary>
    public sealed class ModeReply
    {
        public JObject Json = new JObject();
        public byte[] Data;
    }

    /// <summary>An error reply: errorCode, errorMessage and, for 16104, needCertId.</summary>
    public class ServiceFault : Exception
    {
        public const int NeedCert = 16104;
        public int Code { get; }
        public string NeedCertId { get; }

        public ServiceFault(int code, string message, string needCertId = null) : base(message)
        {
            Code = code;
            NeedCertId = needCertId;
        }
    }

    public delegate ModeReply ModeHandler(ModeRequest request);
}
