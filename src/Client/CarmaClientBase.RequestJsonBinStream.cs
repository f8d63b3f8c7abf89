using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        /// <summary>
        /// Convenience overload for callers without a byte buffer, forwarding to the overload that
        /// takes one by ref.
        /// </summary>
        internal dynamic RequestJsonBinStreamOutputData(
            dynamic obj, Stream stream)
        {
            // Starts as null, and anything the ref overload assigns to it is dropped when this
            // method returns.
            byte[] data = null;
            return RequestJsonBinStreamOutputData(obj, stream, ref data);
        }
    }
}
