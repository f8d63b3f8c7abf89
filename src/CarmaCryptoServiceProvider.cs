/*
 * Signs data and checks signatures by handing them to the context's CarmaClient, and computes
 * hashes through CarmaHashAlgorithm. Every overload that takes a stream, a certificate ID or
 * Base64 text converts that input and calls down to one of three core methods: SignData on a byte
 * array and certificate, HashData on a byte array, and VerifyData on a byte array, signature bytes
 * and certificate. Signing and hashing raise OnDataSigned and OnDataHashed after the service
 * returns. The core VerifyData catches service errors and reports them through a false result and
 * the errorMsg out parameter. All service calls in this class go through the context field
 * inherited from CarmaContextObject, which the constructor may replace.
 */
using Briraria.Carma.Cryptography.PKI;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    ///  Класс CarmaCryptoServiceProvider определяет криптографическую службу КриптоАрмЪ.
    ///  Инкапсулирует в себе все классы, необходимые для реализации некоторых механизмов
    ///  подписи, проверки подписи и т.д.
    /// </summary>
    public class CarmaCryptoServiceProvider : CarmaContextObject, ICarmaCryptoProvider
    {
        #region Декларация делегатов событий

        /// <summary>
        /// Receives the digest computed by HashData; it is raised only there, not by SignHash or by
        /// a CarmaHashAlgorithm used directly.
        /// </summary>
        public delegate void OnDataHashedEventHandler(byte[] hashValue);

        /// <summary>
        /// Receives the signature first and the signed data second, in the order SignData passes
        /// them.
        /// </summary>
        public delegate void OnDataSignedEventHandler(byte[] signedData, byte[] data);

        #endregion Декларация делегатов событий

        #region События объекта

        /// <summary>
        ///  Событие, возникаемое при завершении процесса вычисления хэш-функции.
        /// </summary>
        public event OnDataHashedEventHandler OnDataHashed;

        /// <summary>
        ///  Событие, возникаемое при завершении процесса подписания данных.
        /// </summary>
        public event OnDataSignedEventHandler OnDataSigned;

        #endregion

        #region Конструктор объекта

        /// <summary>
        /// A null or omitted argument leaves the context that CarmaContextObject set up as it is;
        /// only a non-null argument replaces it.
        /// </summary>
        public CarmaCryptoServiceProvider(CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
                context = cryptoContext;
        }

        #endregion

        #region Методы реализации контракта криптографической службы

        #region Подпись данных

        /// <summary>
        /// Метод подписи данных.
        /// </summary>
        /// <param name="data">Массив байт, подлежащих подписанию.</param>
        /// <param name="certificate">Сертификат, используемый для формирования подписи.</param>
        /// <param name="hashAlgorithm">Объект класса <see cref="CarmaHashAlgorithm"/>, осуществляющий хэширование.</param>
        /// <returns>Массив байт, содержащий подпись.</returns>
        public byte[] SignData(byte[] data, CarmaX509Certificate certificate, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // The certificate's store is selected on the certificate object before signing, and
            // its CertID and the hash algorithm go to SignRaw; the signature bytes are returned
            // exactly as SignRaw gives them.
            certificate.SelectStore();
            var signValue = context.CarmaClient.SignRaw(data, certificate.CertID,
                hashAlgorithm != null ? hashAlgorithm.GetCarmaAlgIdentifier() : null);

            // Raised only after SignRaw returns. If SignRaw throws, the exception reaches the
            // caller and no event fires. Handlers run synchronously on the calling thread before
            // the signature is returned.
            if (OnDataSigned != null)
                OnDataSigned(signValue, data);

            return signValue;
        }

        /// <summary>
        /// Метод подписи данных.
        /// </summary>
        /// <param name="data">Массив байт, подлежащих подписанию.</param>
        /// <param name="certId">ID сертификата, используемый для формирования подписи.</param>
        /// <param name="hashAlgorithm">Объект класса <see cref="CarmaHashAlgorithm"/>, осуществляющий хэширование.</param>
        /// <returns>Массив байт, содержащий подпись.</returns>
        public byte[] SignData(byte[] data, string certId, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // Wraps the ID in a new CarmaX509Certificate so that signing by ID goes through the
            // same store selection, SignRaw call and event as signing with a certificate object.
            var cert = new CarmaX509Certificate(certId);
            return SignData(data, cert, hashAlgorithm);
        }

        /// <summary>
        /// Метод подписи данных.
        /// </summary>
        /// <param name="inputStreamData">Поток, содержащий данные, подлежащие подписанию.</param>
        /// <param name="certificate">Сертификат, используемый для формирования подписи.</param>
        /// <param name="hashAlgorithm">Объект класса <see cref="CarmaHashAlgorithm"/>, осуществляющий хэширование.</param>
        /// <returns>Массив байт, содержащий подпись.</returns>
        public byte[] SignData(Stream inputStreamData, CarmaX509Certificate certificate, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // The stream becomes one byte array first, so stream input is always signed by the
            // byte-array overload in a single SignRaw call.
            var data = Client.Helpers.DataStreamHelper.ReadAllBytes(inputStreamData);
            return SignData(data, certificate, hashAlgorithm);
        }

        /// <summary>
        /// Метод подписи данных.
        /// </summary>
        /// <param name="inputStreamData">Поток, содержащий данные, подлежащие подписанию.</param>
        /// <param name="certId">ID сертификата, используемый для формирования подписи.</param>
        /// <param name="hashAlgorithm">Объект класса <see cref="CarmaHashAlgorithm"/>, осуществляющий хэширование.</param>
        /// <returns>Массив байт, содержащий подпись.</returns>
        public byte[] SignData(Stream inputStreamData, string certId, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // Builds the certificate from the ID and takes the stream path above, so the stream is
            // still read fully before signing.
            var cert = new CarmaX509Certificate(certId);
            return SignData(inputStreamData, cert, hashAlgorithm);
        }

        #endregion Подпись данных

        #region Хэширование данных

        /// <summary>
        /// Метое хэширования данных.
        /// </summary>
        /// <param name="data">Массив байт, подлежащих хэшированию.</param>
        /// <param name="algorithmIdentifierType">Способ идентификации алгоритма хэширования.</param>
        /// <param name="algorithmIdentifier">Идентификатор алгоритма хэширования.</param>
        /// <returns>Массив байт, содержащий хэш.</returns>
        public byte[] HashData(byte[] data, CarmaHashAlgNameIdentifierType algorithmIdentifierType, object algorithmIdentifier)
        {
            // A fresh CarmaHashAlgorithm is built on every call, so consecutive calls share no
            // hashing state. It is built on this provider's context. The argument checks happen in
            // that constructor: an empty string, or a non-string identifier for a type other than
            // Certificate, throws ArgumentException.
            var hashAlg = new CarmaHashAlgorithm(algorithmIdentifierType, algorithmIdentifier, context);
            // ComputeHash runs HashCore over the whole array and then HashFinal, which closes the
            // stream request and returns the digest; an empty array skips the data request, and
            // only the final request is sent.
            var hashValue = hashAlg.ComputeHash(data);

            if (OnDataHashed != null)
                OnDataHashed(hashValue);

            return hashValue;
        }

        /// <summary>
        /// Метод подписи хешированных данных.
        /// </summary>
        /// <param name="computedHash">Массив байт с закодированным в DER формате хешем.</param>
        /// <param name="certificate">Сертификат, используемый для формирования подписи.</param>
        public byte[] SignHash(byte[] computedHash, CarmaX509Certificate certificate)
        {
            // The hash bytes and the certificate's CertID go straight to SignHashRaw. No
            // SelectStore call is made, OnDataSigned is not raised, and exceptions from the
            // service are not caught here.
            return context.CarmaClient.SignHashRaw(computedHash, certificate.CertID);
        }

        public byte[] HashData(Stream inputStreamData, CarmaHashAlgNameIdentifierType algorithmIdentifierType, object algorithmIdentifier)
        {
            // The stream is read into a byte array and passed to the byte-array HashData, so the
            // event and the context described there apply here too.
            var data = Client.Helpers.DataStreamHelper.ReadAllBytes(inputStreamData);
            return HashData(data, algorithmIdentifierType, algorithmIdentifier);
        }

        #endregion Хэширование данных

        #region Проверка данных

        /// <summary>
        /// Проверка подписи.
        /// </summary>
        /// <param name="data">Данные, для которых проверяется подпись.</param>
        /// <param name="signature">Данные, содержащие подпись.</param>
        /// <param name="certBase64RawDataString">Данные, в Base64, содержащие сертификат подписанта данных.</param>
        /// <param name="errorMsg">Выходной строковый параметр, содержащий данные об ошибках.</param>
        /// <param name="hashAlgorithm">
        /// Объект <see cref="CarmaHashAlgorithm"/>,
        /// использующийся для хэширования данных.
        /// </param>
        /// <returns>
        /// 1. Возвращает TRUE, если подпись успешно проверена.
        /// 2. Возвращает FALSE, если подпись отвергнута.
        /// </returns>
        public bool VerifyData(byte[] data, byte[] signature, string certBase64RawDataString,
            out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // The signature bytes are turned into Base64 only so that the next overload can decode
            // the certificate; further down the chain the signature is decoded back to the same
            // bytes before the service call.
            return VerifyData(data, Convert.ToBase64String(signature), certBase64RawDataString, out errorMsg, hashAlgorithm);
        }

        /// <summary>
        /// Проверка подписи.
        /// </summary>
        /// <param name="data">Данные, для которых проверяется подпись.</param>
        /// <param name="signatureBase64ValueString">Данные, в Base64, содержащие подпись.</param>
        /// <param name="certBase64RawDataString">Данные, в Base64, содержащие сертификат подписанта данных.</param>
        /// <param name="errorMsg">Выходной строковый параметр, содержащий данные об ошибках.</param>
        /// <param name="hashAlgorithm">
        /// Объект <see cref="CarmaHashAlgorithm"/>,
        /// использующийся для хэширования данных.
        /// </param>
        /// <returns>
        /// 1. Возвращает TRUE, если подпись успешно проверена.
        /// 2. Возвращает FALSE, если подпись отвергнута.
        /// </returns>
        public bool VerifyData(byte[] data, string signatureBase64ValueString, string certBase64RawDataString,
            out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // The certificate string must be Base64. A malformed value throws FormatException
            // here, outside the try block of the core overload, so it reaches the caller instead
            // of becoming a false result.
            var cert = new CarmaX509Certificate(Convert.FromBase64String(certBase64RawDataString), context);
            return VerifyData(data, signatureBase64ValueString, cert, out errorMsg, hashAlgorithm);
        }

        /// <summary>
        /// Проверка подписи.
        /// </summary>
        /// <param name="data">Данные, для которых проверяется подпись.</param>
        /// <param name="signature">Данные, содержащие подпись.</param>
        /// <param name="certificate">Сертификат подписанта данных.</param>
        /// <param name="errorMsg">Выходной строковый параметр, содержащий данные об ошибках.</param>
        /// <param name="hashAlgorithm">
        /// Объект <see cref="CarmaHashAlgorithm"/>,
        /// использующиийся для хэширования данных.
        /// </param>
        /// <returns>
        /// 1. Возвращает TRUE, если подпись успешно проверена.
        /// 2. Возвращает FALSE, если подпись отвергнута.
        /// </returns>
        public bool VerifyData(byte[] data, byte[] signature, CarmaX509Certificate certificate,
            out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // Everything inside the try, including GetCarmaAlgIdentifier, turns failure into false
            // with the exception message in errorMsg. Callers must read errorMsg to tell a
            // rejected signature from a service or argument error.
            try
            {
                // With no hash algorithm, null is sent as the algorithm identifier. A URL
                // identifier is sent as the OID it maps to, or as an empty string if the URL is
                // unknown. A name or OID is sent as given. A hash algorithm built from a
                // certificate makes GetCarmaAlgIdentifier throw ArgumentException, which the catch
                // below turns into false.
                var result = context.CarmaClient.VerifyRaw(data, signature, certificate.CertID,
                    hashAlgorithm != null ?
                    hashAlgorithm.GetCarmaAlgIdentifier() : null);

                // errorMsg is cleared before the result is read, so a valid signature always gives
                // true with an empty message.
                errorMsg = String.Empty;

                if (result.IsSignValid)
                    return true;
                else
                {
                    // For a rejected signature, the text of the result object's own ToString
                    // becomes the error message.
                    errorMsg = result.ToString();
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Only the exception's Message reaches the caller; inner exceptions and the stack
                // trace are dropped.
                errorMsg = exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Проверка подписи.
        /// </summary>
        /// <param name="data">Данные, для которых проверяется подпись.</param>
        /// <param name="signatureBase64ValueString">Данные, в Base64, содержащие подпись.</param>
        /// <param name="certificate">Сертификат подписанта данных.</param>
        /// <param name="errorMsg">Выходной строковый параметр, содержащий данные об ошибках.</param>
        /// <param name="hashAlgorithm">
        /// Объект <see cref="CarmaHashAlgorithm"/>,
        /// использующиийся для хэширования данных.
        /// </param>
        /// <returns>
        /// 1. Возвращает TRUE, если подпись успешно проверена.
        /// 2. Возвращает FALSE, если подпись отвергнута.
        /// </returns>
        public bool VerifyData(byte[] data, string signatureBase64ValueString, CarmaX509Certificate certificate,
            out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // The signature's Base64 is decoded outside any try block, so malformed Base64 throws
            // FormatException instead of returning false.
            var signature = Convert.FromBase64String(signatureBase64ValueString);
            return VerifyData(data, signature, certificate, out errorMsg, hashAlgorithm);
        }

        /// <summary>
        /// Проверка подписи.
        /// </summary>
        /// <param name="inputStreamData">Поток, содержащий данные, для которых проверяется подпись.</param>
        /// <param name="signatureValue">Массив байт, содержащий подпись.</param>
        /// <param name="cert">Сертификат подписанта данных.</param>
        /// <param name="errorMsg">Выходной строковый параметр, содержащий данные об ошибках.</param>
        /// <param name="hashAlgorithm">
        /// Объект <see cref="CarmaHashAlgorithm"/>,
        /// использующиийся для хэширования данных.
        /// </param>
        /// <returns>
        /// 1. Возвращает TRUE, если подпись успешно проверена.
        /// 2. Возвращает FALSE, если подпись отвергнута.
        /// </returns>
        public bool VerifyData(Stream inputStreamData, byte[] signatureValue, CarmaX509Certificate cert,
            out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // Stream input is read into memory, and verification then always runs on a full byte
            // array in the core overload.
            var data = Client.Helpers.DataStreamHelper.ReadAllBytes(inputStreamData);
            return VerifyData(data, signatureValue, cert, out errorMsg, hashAlgorithm);
        }

        /// <summary>
        /// Проверка подписи.
        /// </summary>
        /// <param name="inputStreamData">Поток, содержащий данные, для которых проверяется подпись.</param>
        /// <param name="signatureValue">Массив байт, содержащий подпись.</param>
        /// <param name="certRawData">Данные, в Base64, содержащие сертификат подписанта данных.</param>
        /// <param name="errorMsg">Выходной строковый параметр, содержащий данные об ошибках.</param>
        /// <param name="hashAlgorithm">
        /// Объект <see cref="CarmaHashAlgorithm"/>,
        /// использующиийся для хэширования данных.
        /// </param>
        /// <returns>
        /// 1. Возвращает TRUE, если подпись успешно проверена.
        /// 2. Возвращает FALSE, если подпись отвергнута.
        /// </returns>
        public bool VerifyData(Stream inputStreamData, byte[] signatureValue, string certRawData,
            out string errorMsg, CarmaHashAlgorithm hashAlgorithm = null)
        {
            // This goes through the string-certificate overload, so certRawData must be Base64
            // text; it is decoded there before the certificate is built.
            var data = Client.Helpers.DataStreamHelper.ReadAllBytes(inputStreamData);
            return VerifyData(data, signatureValue, certRawData, out errorMsg, hashAlgorithm);
        }

        #endregion Проверка данных

        #region Методы, не реализованные для данного типа КриптоСП

        /// <summary>
        /// Экспорт ключей из криптографического контейнера. (Не реализовано!)
        /// </summary>
        /// <param name="includePrivateParameters">
        /// true – не только открытый, но и закрытый ключи
        /// false – только открытый ключ
        /// </param>
        public byte[] ExportCspBlob(bool includePrivateParameters)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Импорт открытого ключа в контейнер ключей. (Не реализовано!)
        /// </summary>
        /// <param name="rawData">Данные содержащие ключ.</param>
        public void ImportCspBlob(byte[] rawData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets parameters of the key. (Не реализовано!)
        /// </summary>
        public System.Security.Cryptography.CspKeyContainerInfo CspKeyContainerInfo
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Gets whether the key represents only public key. (Не реализовано!)
        /// </summary>
        public bool PublicOnly
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Set this flag to TRUE to persist your key in a machine key store.
        /// In IIS applications it requires that application pool identity is
        /// explicitly set to an account with the user profile loaded. For more info, see
        /// http://support.microsoft.com/kb/306958. (Не реализовано!)
        /// </summary>
        public static bool UseMachineKeyStore
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Gets or sets whether a new randomly generated key should be persisted in the CSP. (Не реализовано!)
        /// </summary>
        public bool PersistKeyInCsp
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        #endregion Методы, не реализованные для данного типа КриптоСП

        #endregion Методы реализации контракта криптографической службы
    }
}
