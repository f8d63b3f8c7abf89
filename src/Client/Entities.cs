/*
 * Data types built from the string-keyed dictionaries that carry service replies. TstInfo is
 * filled by the reflection helper, VerifyResult reads four fixed keys, and two internal types name
 * request keys and hold a reply's error code and message.
 */
using Briraria.Carma.Cryptography.Client.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Briraria.Carma.Cryptography.Client
{
    public class TstInfo
    {
        public string Version { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// Keys "UtcTime" and "LocalTime" map here through AltName. Only TimeUtc has "UTC" in its
        /// name, so the helper parses it assuming universal time and TimeLocal assuming local time.
        /// </summary>
        [AltName("UtcTime")]
        public DateTime TimeUtc { get; set; }
        [AltName("LocalTime")]
        public DateTime TimeLocal { get; set; }
        public string Policy { get; set; }
        public string HashAlg { get; set; }
        public string HashValue { get; set; }
        public string Accuracy { get; set; }
        public string Ordering { get; set; }
        public string Nonce { get; set; }
        public string Tsa { get; set; }
        public CertInfo SignCert { get; set; }

        /// <summary>
        /// Returns null for a null or empty dictionary; keys matching no property are ignored.
        /// </summary>
        public static TstInfo ParseDictionary(Dictionary<string, object> dictionary) 
            => SerializableHelper.ParseDictionary<TstInfo>(dictionary);
    }

    public class VerifyResult
    {
        private const int NO_ERROR = CarmaServiceException.CARMA_SUCCESS;
        private const int NOVERIFY = CarmaServiceException.CARMA_E_NOVERIFY;

        /// <summary>
        /// True only when the code equals the success constant; any other code, including the
        /// not-verified one, counts as invalid.
        /// </summary>
        public bool IsSignValid => SignatureVerifyResult == NO_ERROR;
        public bool IsCertValid => CertificateVerifyResult == NO_ERROR;

        public long SignatureVerifyResult;
        public string SignatureVerifyResultString;

        public long CertificateVerifyResult;
        public string CertificateVerifyResultString;
        public override string ToString() => $"{SignatureVerifyResultString}, {CertificateVerifyResultString.ToLower()}";
        /// <summary>
        /// A signature code equal to the not-verified constant gives the fixed ERROR text. Success
        /// with a valid certificate gives "DONE Valid", and success with an invalid certificate
        /// gives "DONE Invalid " plus the certificate message. Any other signature code gives "DONE
        /// Invalid".
        /// </summary>
        public string ToTechnicalResultString()
        {
            string result = string.Empty;
            if (SignatureVerifyResult != NOVERIFY)
            {
                result += "DONE ";
                if (SignatureVerifyResult == NO_ERROR)
                {
                    if (IsCertValid)
                        result += "Valid";
                    else
                        result += "Invalid " + CertificateVerifyResultString;
                }
                else
                    result += "Invalid";
            }
            else
                result = "ERROR Подпись не проверена";
            return result;
        }
        /// <summary>
        /// All four keys must be present or the indexer throws KeyNotFoundException. Codes go
        /// through Convert.ToInt64, so numbers or numeric strings work; messages must already be
        /// strings or null.
        /// </summary>
        public static VerifyResult ParseDictionary(Dictionary<string, object> dictionary)
        {
            return new VerifyResult()
            {
                SignatureVerifyResult = Convert.ToInt64(dictionary[nameof(SignatureVerifyResult)]),
                SignatureVerifyResultString = (string)dictionary[nameof(SignatureVerifyResultString)],
                CertificateVerifyResult = Convert.ToInt64(dictionary[nameof(CertificateVerifyResult)]),
                CertificateVerifyResultString = (string)dictionary[nameof(CertificateVerifyResultString)]
            };
        }
    }

    /// <summary>
    /// Names of the keys of service requests and replies
    /// </summary>
    internal enum JsonTokens
    {
        certInfos,
        attrCertInfo,
        request,
        file
    }

    /// <summary>
    /// The service's reply: its error code and message
    /// </summary>
    internal class response
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}
