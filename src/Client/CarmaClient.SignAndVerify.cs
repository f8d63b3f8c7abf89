/*
 * Signs, inspects, verifies and unwraps CMS signatures through the platform. Byte-array and file
 * overloads wrap their input in a Stream and pass it to a Stream overload. That overload builds a
 * dynamic request with GetRequestObjStream for a given caMode and sets flags on it, then sends it
 * with the data through the base-class request helpers. A detached signature travels
 * base64-encoded in sendSignData while the stream carries the signed data. When no signature is
 * given, the stream itself is treated as an attached signature. Results come back either as a
 * stream or as JSON, which is parsed through SJsonConverter.ToDictionaryRecursive.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.IO;
using Briraria.Carma.Cryptography.Client.Converters;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.Helpers;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        #region SignAC
        /// <summary>
        /// Produces a detached signature with the full certificate chain and attaches the given
        /// attribute certificate to the request.
        /// </summary>
        public Stream SignAC(Stream data, string certId, byte[] attrCert)
        {
            Stream result = null;
            // If the helper assigns its out stream and then throws, the catch still sees that
            // stream and disposes it before rethrowing.
            try
            {
                dynamic request = GetRequestObjStream(caMode.mode_streamsign);
                request.certInclude = CertInclude.FullChain;
                request.isAttached = false;
                request.senderCertId = certId;
                // A null attrCert makes Convert.ToBase64String throw before anything is sent.
                request.attrCert = Convert.ToBase64String(attrCert);

                RequestJsonStreamOutputStream(request, data, out result);
                return result;
            }
            catch
            {
                result?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Async form of SignAC with the same request fields.
        /// </summary>
        public async Task<Stream> SignACAsync(Stream data, string certId, byte[] attrCert, CancellationToken token = default)
        {
            Stream result = null;
            try
            {
                dynamic request = GetRequestObjStream(caMode.mode_streamsign);
                request.certInclude = CertInclude.FullChain;
                request.isAttached = false;
                request.senderCertId = certId;
                request.attrCert = Convert.ToBase64String(attrCert);

                result = (await RequestJsonStreamOutputStreamAsync(request, data, token)).OutStream;

                return result;
            }
            catch
            {
                result?.Dispose();
                throw;
            }
        }
        #endregion SignAC

        #region Sign
        public byte[] Sign(byte[] data, string certId)
        {
            // Positional arguments: no existing signature, certId as signer, full chain,
            // isAttached false, addSigner false.
            return Sign2(data, null, certId, CertInclude.FullChain, false, false);
        }

        /// <summary>
        /// Same defaults as above; through Sign2 and Sign2Stream this requests a detached
        /// signature.
        /// </summary>
        public byte[] Sign(Stream data, string certId)
            => Sign2(data, null, certId, CertInclude.FullChain, false, false);

        /// <summary>
        /// Подписывает данные в потоке
        /// </summary>
        /// <param name="data">Данных для подписи</param>
        /// <returns>Возвращает вложенную подпись</returns>
        public async Task<Stream> SignAsync(Stream data, string certId, CancellationToken token = default)
        {
            // Passes isAttached false, so the resulting stream is a detached signature whatever
            // the summary says.
            return await Sign2StreamAsync(data, null, certId, CertInclude.FullChain, false, false, null, null, token);
        }

        /// <summary>
        /// Подписывает файл
        /// </summary>
        public byte[] Sign(string dataFilename, string certId)
        {
            // Sign2 throws FileNotFoundException when the data file is missing; a null signature
            // file name skips that check.
            return Sign2(dataFilename, null, certId, CertInclude.FullChain, false, false);
        }
        #endregion Sign

        #region Info
        /// <summary>
        /// Возвращает информацию о подписанте подписи при проверке подписи
        /// </summary>
        /// <param name="dataFilename">имя файла подписанных данных в отстоединном режиме, либо пустое при встроенной подписи</param>
        /// <param name="signatureFilename">имя файла с подписью в отсоединенном режиме, либо пустое при встроенной подписи</param>
        public SignInfo[] GetSignInfo(string dataFilename, string signatureFilename)
        {
            // Both file names are optional; an empty name means the part is not given, while a
            // name pointing at no file throws.
            if (!string.IsNullOrEmpty(dataFilename))
            {
                if (!File.Exists(dataFilename))
                {
                    throw new FileNotFoundException(dataFilename);
                }
            }
            if (!string.IsNullOrEmpty(signatureFilename))
            {
                if (!File.Exists(signatureFilename))
                {
                    throw new FileNotFoundException(signatureFilename);
                }
            }

            byte[] signatureData = string.IsNullOrEmpty(signatureFilename) ? null : File.ReadAllBytes(signatureFilename);

            Stream dataStream = null;

            if (string.IsNullOrEmpty(dataFilename))
            {
                // With no data file, a one-byte zeroed stream becomes the request body. If no
                // signature file is given either, signatureData is null, so isAttached is true.
                dataStream = new MemoryStream(new byte[1]);
            }
            else
            {
                dataStream = new FileStream(dataFilename, FileMode.Open, FileAccess.Read);
            }

            // Disposes the file stream only after the request has finished reading it.
            using (dataStream)
            {
                return GetSignInfo(dataStream, signatureData);
            }
        }

        /// <summary>
        /// Возвращает информацию о подписанте подписи при проверке подписи
        /// </summary>
        /// <param name="signature">Подписанные данные</param>
        public SignInfo[] GetSignInfo(byte[] signature)
        {
            using (var signStream = new MemoryStream(signature))
            {
                // Passing null as the signature makes the bytes themselves be read as an attached
                // signature.
                return GetSignInfo(signStream, null);
            }
        }

        public async Task<SignInfo[]> GetSignInfoAsync(byte[] signature, CancellationToken token = default)
        {
            using (var signStream = new MemoryStream(signature))
            {
                // Awaiting inside the using block keeps the MemoryStream alive until the request
                // completes.
                return await GetSignInfoAsync(signStream, null, token);
            }
        }

        /// <summary>
        /// Извлекает информацию по подписи.
        /// </summary>
        /// <param name="data">Исходный документ или 00.</param>
        /// <param name="signature">Подпись или 00.</param>
        /// <returns>Информация по подписи.</returns>
        public SignInfo[] GetSignInfo(byte[] data, byte[] signature)
        {
            using (var docStream = new MemoryStream(data))
            {
                return GetSignInfo(docStream, signature);
            }
        }

        public SignInfo[] GetSignInfo(Stream data, byte[] signature = null)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamsigninfo);

            if (signature != null)
            {
                request.sendSignData = Convert.ToBase64String(signature);
            }

            // An empty array still sets sendSignData and yields isAttached true. For example, new
            // byte[0] encodes to an empty string, and Length 0 makes the flag true.
            request.isAttached = signature == null || signature.Length == 0;

            // The sync helper returns the JSON object directly, while the async one wraps it in
            // Res.
            var resultObj = RequestJsonBinStreamOutputData(request, data);
            // Each signInfo element must be a JObject; it becomes one SignInfo.
            var results = (object[])ResultArrayToObjectArray(resultObj["signInfo"]);
            return results.Select(i => SignInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JObject)i))).ToArray();
        }

        /// <summary>
        /// Извлекает информацию по подписи.
        /// </summary>
        /// <param name="data">Исходный документ или 00.</param>
        /// <param name="signature">Подпись или 00.</param>
        /// <returns>Информация по подписи.</returns>
        public async Task<SignInfo[]> GetSignInfoAsync(Stream data, byte[] signature = null, CancellationToken token = default)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamsigninfo);

            if (signature != null)
            {
                request.sendSignData = Convert.ToBase64String(signature);
            }

            request.isAttached = signature == null || signature.Length == 0;

            var resultObj = await RequestJsonBinStreamOutputDataAsync(request, data, token);
            var results = (object[])ResultArrayToObjectArray(resultObj.Res["signInfo"]);
            // Same parsing as the sync overload, so both return the same shape.
            return results.Select(i => SignInfo.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JObject)i))).ToArray();
        }

        #endregion Info



        #region Verify
        /// <summary>
        /// Аутентификация (верификация подписи бинарных данных)
        /// </summary>
        /// <param name="attachedSignature">Подписанный файл</param>
        public VerifyResult Verify(byte[] attachedSignature)
        {
            using (var signStream = new MemoryStream(attachedSignature))
            {
                // The stream is the signature itself, with the content embedded.
                return Verify(signStream, null);
            }
        }
        public VerifyResult Verify(Stream attachedSignature)
        {
            return Verify(attachedSignature, null);
        }

        /// <summary>
        /// Аутентификация (верификация подписи)
        /// </summary>
        /// <param name="data">Подписанные данные</param>
        /// <param name="signature">Подпись</param>
        /// <returns>Результат проверки подписи</returns>
        public VerifyResult Verify(byte[] data, byte[] signature)
        {
            using (var sourceStream = new MemoryStream(data))
            {
                return Verify(sourceStream, signature);
            }
        }

        public VerifyResult Verify(Stream data, byte[] signature)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamverify);

            if (signature != null)
            {
                request.sendSignData = Convert.ToBase64String(signature);
            }

            request.isAttached = signature == null || signature.Length == 0;
            // Asks only for the verification verdict, not for the signed content.
            request.needExtraction = false;

            var resultObj = RequestJsonBinStreamOutputData(request, data);
            // The verifyResult token must be a JObject, which is parsed into a single
            // VerifyResult.
            return VerifyResult.ParseDictionary(SJsonConverter.ToDictionaryRecursive((JObject)resultObj["verifyResult"]));
        }
        #endregion Verify

        #region GetSignedData
        /// <summary>
        /// Извлечение исходных данных из подписи
        /// </summary>
        public byte[] GetSignedData(byte[] attachedSignature)
        {
            using (var signStream = new MemoryStream(attachedSignature))
            {
                return GetSignedData(signStream);
            }
        }

        public byte[] GetSignedData(Stream attachedSignature)
            => DataStreamHelper.ReadAllBytes(GetSignedDataStream(attachedSignature));

        public Stream GetSignedDataStream(Stream attachedSignature)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamconvertsigntype);
            request.isAttached = true;
            // These two flags together ask the server to return the embedded content instead of a
            // signature.
            request.needExtraction = true;
            Stream result = null;
            // The helper's out parameter supplies the stream, which the caller owns and must
            // dispose.
            RequestJsonStreamOutputStream(request, attachedSignature, out result);
            return result;
        }

        #endregion GetSignedData
    }
}
