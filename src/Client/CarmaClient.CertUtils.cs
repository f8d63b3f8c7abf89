using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Briraria.Carma.Cryptography.Client.Converters;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#nullable enable

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// CARMA utility class providing in-depth интерфейс for operations with certificates
    /// </summary>
    public partial class CarmaClient : CarmaClientBase
    {
        /// <summary>
        /// Retrieve attribute certificate information
        /// </summary>
        /// <param name="certId">Identificator of object GUID</param>
        /// <param name="checkValidity">If True, server checks the validity of the attribute certificate</param>
        public AttrCertInfo GetCertAttrInfo(string certId, bool checkValidity = true)
        {
            var requestObj = GetRequestObj(caMode.mode_getAttrCertInfo, false);
            requestObj.senderCertId = certId;
            requestObj.needExtraction = checkValidity;

            var responseObj = RequestJson(requestObj);

            JObject attrCertInfoJson = (JObject)responseObj["attrCertInfo"];
            var dict = SJsonConverter.ToDictionaryRecursive(attrCertInfoJson);
            var res = AttrCertInfo.ParseDictionary(dict);

            return res;
        }

        /// <summary>
        /// Extract DN records from certificate
        /// </summary>
        /// <param name="cert">Certificate in DER encoding</param>
        /// <returns>Array with certificate information</returns>
        public CertInfo[] ParseCertDefaultDnFormat(byte[] cert)
        {
            return CallParseCertSelectedMode(cert, caMode.mode_parseCertDefaultDnFormat);
        }

        private CertInfo[] CallParseCertSelectedMode(byte[] cert, caMode mode)
        {
            var requestObj = GetRequestObj(mode);
            var responseObj = RequestJsonBin(requestObj, cert);

            var arr = (object[])ResultArrayToObjectArray(responseObj["certInfos"]);

            return arr
                .Select(p =>
                    CertInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JObject)p)))
                .ToArray();
        }

        public async Task<CertInfo[]> CallParseCertSelectedModeAsync(byte[] cert, caMode mode, CancellationToken token = default)
        {
            var requestObj = GetRequestObj(mode);
            return await Task.Run(() =>
            {
                var responseObj = RequestJsonBin(requestObj, cert);

                var arr = (object[])ResultArrayToObjectArray(responseObj["certInfos"]);

                return arr
                    .Select(p =>
                        CertInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JObject)p)))
                    .ToArray();
            }, token);
        }

        /// <summary>
        /// Extract CRL object and all relevant certificates
        /// </summary>
        /// <param name="crl">CRL object in DER encoding</param>
        /// <returns>CRL information</returns>
        public CrlInfo ParseCrl(byte[] crl)
        {
            var requestObj = GetRequestObj(caMode.mode_parsecrl);
            var responseObj = RequestJsonBin(requestObj, crl);
            var dict = SJsonConverter.ToDictionaryRecursive((JObject)responseObj["crlInfo"]);
            var res = CrlInfo.ParseDictionary(dict);

            return res;
        }

        /// <summary>
        /// Load certificate from CARMA server
        /// </summary>
        /// <param name="certId">Identificator of certificate GUID</param>
        /// <returns>Binary data of certificate <paramref name="certId"/></returns>
        public byte[] GetCert(string certId)
        {
            var requestObj = GetRequestObj(caMode.mode_getcert);
            requestObj.senderCertId = certId;

            var responseObj = RequestJson(requestObj);

            // file contains base64
            var fileDataBase64 = (string)responseObj["fileData"];
            var data = Convert.FromBase64String(fileDataBase64);

            return data;
        }

        /// <summary>
        /// Import certificate to CARMA Database
        /// </summary>
        /// <param name="zip">ZIP archive with DER encoded certificate</param>
        public void Import(byte[] zip)
        {
            var requestObj = GetRequestObj(caMode.mode_import);
            RequestJsonBin(requestObj, zip);
        }

        /// <summary>
        /// Show certificate on CARMA server
        /// </summary>
        /// <param name="certId">Identificator of certificate GUID</param>
        public void ShowCert2(string certId)
        {
            var requestObj = GetRequestObj(caMode.mode_showcert);
            requestObj.senderCertId = certId;
            RequestJson(requestObj);
        }

        /// <summary>
        /// Signature verification
        /// </summary>
        /// <param name="dataFilename">Filename of data file. If <see langword="null"/> or <see cref="string.Empty"/> - simple signature verification</param>
        /// <param name="signatureFilename">Filename of signature file. If <see langword="null"/> or <see cref="string.Empty"/> - internal signature</param>
        public void ShowSign(string dataFilename, string signatureFilename)
        {
            if (!string.IsNullOrEmpty(dataFilename) && !File.Exists(dataFilename))
                throw new FileNotFoundException(dataFilename);
            if (!string.IsNullOrEmpty(signatureFilename) && !File.Exists(signatureFilename))
                throw new FileNotFoundException(signatureFilename);

            Stream ds = null;
            if (string.IsNullOrEmpty(dataFilename))
            {
                // simple signature verification
                ds = new MemoryStream(new byte[1]);
            }
            else
            {
                // detached
                ds = new FileStream(dataFilename, FileMode.Open, FileAccess.Read);
            }

            using (ds)
            {
                var signature = string.IsNullOrEmpty(signatureFilename)
                    ? null
                    : File.ReadAllBytes(signatureFilename);

                ShowSign(ds, signature);
            }
        }

        /// <summary>
        /// <see cref="ShowSign(string, string)"/>
        /// </summary>
        /// <param name="data">Binary data to verify</param>
        /// <param name="signature">Signature. If <see langword="null"/> - internal signature, <see cref="ShowSign(string, string)"/></param>
        public void ShowSign(byte[] data, byte[] signature)
        {
            using (MemoryStream ds = new MemoryStream(data))
            {
                ShowSign(ds, signature);
            }
        }

        /// <summary>
        /// Signature verification
        /// </summary>
        /// <param name="data">Input binary data</param>
        /// <param name="signature">Signature. If <see langword="null"/> - internal signature, <see cref="ShowSign(string, string)"/></param>
        public void ShowSign(Stream data, byte[] signature = null)
        {
            var requestObj = GetRequestObjStream(caMode.mode_streamshowsign);
            if (signature != null)
                requestObj.sendSignData = Convert.ToBase64String(signature);
            requestObj.isAttached = signature is null || signature.Length == 0;

            RequestJsonBinStreamOutputData(requestObj, data);
        }
    }
}
