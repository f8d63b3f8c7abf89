/*
 * NeedCertException carries the certificate id the service reported missing, both in its message
 * and in NeedCertId. CarmaResponseJsonModel bundles the async stream request's parsed reply with
 * its output stream.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
namespace Briraria.Carma.Cryptography.Client
{
    public class NeedCertException : Exception
    {
        public string NeedCertId { get; private set; }
        public NeedCertException(string certId) : base(string.Format("Отсутствует сертификат с идентификатором {0}.", certId))
        {
            NeedCertId = certId;
        }
    }
    internal class CarmaResponseJsonModel
    {
        public dynamic Res { get; set; }

        public byte[] OutData { get; set; }

        public Stream OutStream { get; set; }
    }
}
