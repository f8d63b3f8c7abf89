/*
 * Verifies and inspects CMS, certificate, CRL and timestamp data on the remote service. Each
 * method builds a dynamic request for one caMode, sets ids and flags on it, and hands it with the
 * data to a base-class transfer method. Replies are read either as a named JSON object, converted
 * with ToDictionaryRecursive and parsed by a ParseDictionary method, or as raw output bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.IO;
using Newtonsoft.Json.Linq;
using Briraria.Carma.Cryptography.Client.Converters;

namespace Briraria.Carma.Cryptography.Client
{
    /// <inheritdoc />
    public partial class CarmaClient : CarmaClientBase
    {
        /// <inheritdoc />
        public void ShowSignMulty(Stream data, List<byte[]> signatures)
        {
            dynamic req = GetRequestObjStream(caMode.mode_streamshowsignMulty);

            // Signatures are base64-encoded one per element, keeping list order.
            string[] sigBase64 = new string[signatures.Count];

            for (int i = 0; i < sigBase64.Length; i++)
            {
                sigBase64[i] = Convert.ToBase64String(signatures[i]);
            }

            req.signatures = sigBase64;
            // Detached mode: the stream is the content all the listed signatures refer to.
            req.isAttached = false;
            RequestJsonBinStreamOutputData(req, data);
        }

        /// <summary>
        /// Инициализировать класс для работы с Carma
        /// </summary>
        /// <param name="initStr">Строка инициализации Carma(Карма)</param>
        public void Init(String initStr)
        {
            // InitString is assigned before the ping, so it stays set even when the ping reports
            // an error and an exception follows.
            this.InitString = initStr;
            String error;
            PingService(true, out error);
            // Any non-empty error text from the ping becomes the exception message.
            if (error.Length > 0)
                throw new Exception(error);
        }

        /// <inheritdoc />
        public VerifyResult VerifyCertificateSignature(byte[] certData, String issuerId, string hashAlg = null)
        {
            // Certificate and CRL checks share VerifyIssuerSignature and differ only in the caMode
            // passed.
            return VerifyIssuerSignature(certData, issuerId, caMode.mode_verifyCertSignature, hashAlg);
        }

        /// <inheritdoc />
        public VerifyResult VerifyCRLSignature(byte[] CrlData, String issuerId, string hashAlg = null)
        {
            return VerifyIssuerSignature(CrlData, issuerId, caMode.mode_verifyCRLSignature, hashAlg);
        }

        /// <summary>
        /// Проверка электронной подписи данных, подписанных УЦ
        /// </summary>
        /// <param name="data">Данные для проверки</param>
        /// <param name="issuerId">Идентификатор УЦ</param>
        /// <param name="mode">Режим подписи</param>
        /// <param name="hashAlg">Алгоритм хэширования</param>
        /// <returns>Объект <see cref="VerifyResult"/>></returns>
        VerifyResult VerifyIssuerSignature(byte[] data, String issuerId, caMode mode, string hashAlg = null)
        {
            dynamic req = GetRequestObj(mode, false);
            req.senderCertId = issuerId;
            // isAttached is true because the signed object is sent with its signature embedded.
            // The issuer id goes in senderCertId.
            req.isAttached = true;
            // An empty hashAlg leaves the field out of the request.
            if (!string.IsNullOrEmpty(hashAlg))
                req.hashAlg = hashAlg;

            dynamic resp = RequestJsonBin(req, data);

            return VerifyResult.ParseDictionary(((JObject)resp["verifyResult"]).ToDictionaryRecursive());
        }

        /// <inheritdoc />
        public void DeleteCertFromTempStore(String certId)
        {
            dynamic req = GetRequestObj(caMode.mode_deleteCertFromTempStore, false);
            req.senderCertId = certId;

            RequestJson(req);
        }

        /// <inheritdoc />
        public byte[] GetAsn1Structure(byte[] data)
        {
            byte[] key = null;
            dynamic req = GetRequestObj(caMode.mode_getAsn1Structure, false);

            RequestJsonBinOutputData(req, data, out key);

            return key;
        }

        /// <inheritdoc />
        public TstInfo ChechEncapsulatesTimeStamp(byte[] timeStamp)
        {
            dynamic req = GetRequestObj(caMode.mode_checkEncapTSP, false);

            byte[] key = null;
            // The output bytes are decoded as UTF-16 text, which must hold a JSON object for the
            // TstInfo parse.
            RequestJsonBinOutputData(req, timeStamp, out key);

            return TstInfo.ParseDictionary(
                JObject.Parse(Encoding.Unicode.GetString(key)).ToDictionaryRecursive());
        }

        /// <inheritdoc />
        public CmsInfo GetSignCmsInfo(byte[] signedData)
        {
            // The stream-style request object is used, but the whole array is sent in one call.
            // isAttached marks the content as inside signedData.
            dynamic req = GetRequestObjStream(caMode.mode_getSignCmsInfo);
            req.isAttached = true;

            dynamic resp = RequestJsonBin(req, signedData);

            return CmsInfo.ParseDictionary(((JObject)resp["CMSInfo"]).ToDictionaryRecursive());
        }

        /// <inheritdoc />
        public CmsInfo GetEncCmsInfo(byte[] envelopedData)
        {
            // Enveloped data needs no attachment flag, only the plain request object.
            dynamic req = GetRequestObj(caMode.mode_getEncCmsInfo, false);

            dynamic resp = RequestJsonBin(req, envelopedData);

            return CmsInfo.ParseDictionary(((JObject)resp["CMSInfo"]).ToDictionaryRecursive());
        }
    }
}
