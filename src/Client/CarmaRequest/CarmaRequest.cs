/*
 * Picks a transport from the URL and defines the contract every transport follows. A caller sets
 * Method and ContentType, writes the body into GetRequestStream, and then reads the reply from
 * GetResponseStream or its async form.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client.CarmaRequest
{
    public abstract class CarmaRequest : IDisposable
    {
        /// <summary>
        /// Prefixes are matched case-sensitively and tried in order, and 'http' also covers
        /// 'https'. A URL without '://', such as 'myhost/carma', is treated as a pipe URL, and any
        /// other scheme throws.
        /// </summary>
        public static CarmaRequest Create(string url, string accessToken)
        {
            if (url.StartsWith("http"))
            {
                return new CarmaHttpRequest(url, accessToken);
            }
            else if (url.StartsWith("pipe"))
            {
                return new CarmaPipeRequest(url);
            }
            else if (url.StartsWith("smem"))
            {
                return new CarmaSMemRequest(url);
            }
            else if (url.IndexOf(AddressParser.ProtocolSeparator) == -1)
            {
                return new CarmaPipeRequest("pipe://" + url);
            }
            else
            {
                throw new Exception("Протокол не поддерживается.");
            }
        }

        public abstract string ContentType { get; set; }
        public abstract string Method { get; set; }

        public abstract void Dispose();
        public abstract Stream GetRequestStream();
        public abstract Task<Stream> GetRequestStreamAsync();
        public abstract Stream GetResponseStream();
        public abstract Task<Stream> GetResponseStreamAsync();
    }

    /// <summary>
    /// Close does nothing, so disposing this stream or a wrapping writer keeps the buffer readable;
    /// only CloseStream releases it.
    /// </summary>
    public class MemoryStreamUnclosable : System.IO.MemoryStream
    {
        public override void Close()
        {
            //Nope
        }

        public void CloseStream()
        {
            base.Close();
        }

        
    }
}
