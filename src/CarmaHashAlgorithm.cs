/*
 * Computes a hash by streaming data to the external service. Each instance creates one request
 * object in stream-hash mode. Every block of data is sent through that object without finishing,
 * and a final call returns the digest. The constructor checks the identifier, derives an OID or a
 * certificate ID in SetAlgs, and writes them onto the request object, so the algorithm is fixed
 * for the life of the instance. The standard HashAlgorithm entry points reach the service through
 * HashCore and HashFinal, ComputeHashBlockStream lets a caller feed streams block by block, and
 * GetCarmaAlgIdentifier gives the identifier used when verifying.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;

using static Briraria.Carma.Cryptography.StreamExtensions;

namespace Briraria.Carma.Cryptography
{
    public class CarmaHashAlgorithm : HashAlgorithm
    {
        public CarmaHashAlgNameIdentifierType AlgorithmIdentifierType { get; private set; }
        public object AlgorithmIdentifier { get; private set; }
        /// <summary>
        /// Filled by SetAlgs: the OID for a known URL, an empty string for an unknown URL, the
        /// string as given for a name or OID, and null for a certificate identifier.
        /// </summary>
        public string HashAlgOid;
        /// <summary>
        /// Filled by SetAlgs: the certificate's CertID for a certificate identifier, otherwise an
        /// empty string.
        /// </summary>
        public string CertId;
        public CarmaCryptoServiceContext CarmaContext { get { return context; } }

        /// <summary>
        /// Shorthand for a Url identifier using the default context.
        /// </summary>
        public CarmaHashAlgorithm(string algorithmIdentifierUrl) : this(CarmaHashAlgNameIdentifierType.Url, algorithmIdentifierUrl) { }

        /// <summary>
        /// Starts as the shared DefaultInstance; only a non-null constructor argument replaces it.
        /// </summary>
        CarmaCryptoServiceContext context = CarmaCryptoServiceContext.DefaultInstance;
        /// <summary>
        /// Request object for stream hashing, reused for every block and for the final call of this
        /// instance. It is dynamic, so the senderCertId and hashAlg members set on it are resolved
        /// only at run time.
        /// </summary>
        dynamic streamObj;

        public CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType algorithmIdentifierType, object algorithmIdentifier, CarmaCryptoServiceContext cryptoContext = null)
        {
            if (algorithmIdentifierType != CarmaHashAlgNameIdentifierType.Certificate)
            {
                // Url, Name and OID identifiers must be non-empty strings.
                if (algorithmIdentifier != null && algorithmIdentifier.GetType() != typeof(String))
                    throw new ArgumentException();

                if (String.IsNullOrEmpty((string)algorithmIdentifier))
                    throw new ArgumentException("Arg_EmptyOrNullString", "methodIdentifier can not be null value.");
            }
            else
            {
                if (algorithmIdentifier == null)
                    throw new ArgumentException("Arg_EmptyOrNullString", "methodIdentifier can not be null value.");

                // The type test is exact, so an object of a class derived from
                // CarmaX509Certificate is rejected.
                if (algorithmIdentifier.GetType() != typeof(CarmaX509Certificate))
                    throw new ArgumentException();
            }

            AlgorithmIdentifier = algorithmIdentifier;

            AlgorithmIdentifierType = algorithmIdentifierType;

            if (cryptoContext != null)
                context = cryptoContext;

            // SetAlgs must run before the request object is set up, because the fields it fills
            // decide what is written onto that object below.
            SetAlgs();

            this.Initialize();

            streamObj = this.context.CarmaClient.GetRequestObjStream(caMode.mode_streamhash);

            // The certificate ID is sent only when no OID is set, which is the certificate case.
            // For example, a Url identifier that the lookup does not know leaves both HashAlgOid
            // and CertId empty, so neither member is set on the request.
            if (!String.IsNullOrEmpty(CertId) && String.IsNullOrEmpty(HashAlgOid))
                streamObj.senderCertId = CertId;

            if (!String.IsNullOrEmpty(HashAlgOid))
                streamObj.hashAlg = HashAlgOid;
        }

        /// <summary>
        /// Empty, so nothing here resets streamObj; the state between blocks lives only in that
        /// request object.
        /// </summary>
        public override void Initialize()
        { }

        /// <summary>
        /// Данный метод является реализацией метода хэширования.
        /// </summary>
        /// <param name="array">Массив байт, подлежащий хэшированию.</param>
        /// <param name="ibStart">Смещение, с которого считываются байты из массива.</param>
        /// <param name="cbSize">Указывает максимальное число используемых байт.</param>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Each block is wrapped in a MemoryStream over the given slice and sent with final set
            // to false; the output buffer of that call is not used.
            if (array.Length != 0)
            {
                using (var dataStream = new MemoryStream(array, ibStart, cbSize))
                {
                    var hashOutput = new byte[0];

                    context.CarmaClient.RequestJsonBinStreamOutputData(
                        streamObj, dataStream, ref hashOutput, false);
                }
            }
        }

        /// <summary>
        /// Данный метод является реализацией финального метода хэширования.
        /// </summary>
        /// <returns>Возвращает массив байт, содержащий хэш.</returns>
        protected override byte[] HashFinal()
        {
            // An empty stream sent with final set to true closes the request, and the digest comes
            // back through the ref argument. If the call leaves that argument untouched, the
            // result is an empty array.
            var hashOutput = new byte[0];

            using (var noDataStream = new MemoryStream())
                context.CarmaClient.RequestJsonBinStreamOutputData(
                    streamObj, noDataStream, ref hashOutput, true);

            return hashOutput;
        }

        /// <summary>
        /// Вычисление промежуточного блока кэша произвольно длинного потока.
        /// 
        /// Этот метод предназначен для "потокового" вычисления хэша для потоков данных.
        /// 
        /// ВНИМАНИЕ: Этот метод только для stateful хэширования.
        /// </summary>
        /// <param name="stream">Входной поток данных.</param>
        /// <param name="final">Признак, указывающий на последний поток в пакете.</param>
        public byte[] ComputeHashBlockStream(Stream stream, bool final = true)
        {
            // For chunked hashing, call this on one instance with final set to false for every
            // block and true for the last; the digest comes only from the final call. HashCore and
            // HashFinal use the same request object, so mixing this method with ComputeHash on one
            // instance sends both kinds of data into the same request.
            var hashOutput = new byte[0];
            context.CarmaClient.RequestJsonBinStreamOutputData(streamObj, stream, ref hashOutput, final);
            return hashOutput;
        }

        #region Вспомогательные методы

        /// <summary>
        ///  Внутренний метод, определяющий имя алгоритма хэширования на основе идентификатора, указанного при создании объекта CarmaHashAlgorithm.
        /// </summary>
        internal string GetCarmaAlgIdentifier()
        {
            // Certificate identifiers fall to the default branch and throw. Names and OIDs are
            // returned as given, and a URL becomes the OID from the lookup, or an empty string if
            // the URL is unknown.
            switch (AlgorithmIdentifierType)
            {
                case CarmaHashAlgNameIdentifierType.Url:
                    return CarmaUtils.GetHashAlgorithmNameFromUrl((string)AlgorithmIdentifier);

                case CarmaHashAlgNameIdentifierType.Name:
                    return (string)AlgorithmIdentifier;

                case CarmaHashAlgNameIdentifierType.OID:
                    return (string)AlgorithmIdentifier;

                default:
                    throw new ArgumentException("Идентификатор хэширования алгоритма не указан явно.");
            }
        }

        /// <summary>
        /// Внутренний метод, закидывающий параметры алгоритма хэширования из входных данных в объект CarmaHashAlgorithm.
        /// </summary>
        internal void SetAlgs()
        {
            var cert = default(CarmaX509Certificate);

            // Reset first, so a certificate identifier leaves it null.
            HashAlgOid = null;

            switch (AlgorithmIdentifierType)
            {
                case CarmaHashAlgNameIdentifierType.Url:
                    HashAlgOid = CarmaUtils.GetHashAlgorithmNameFromUrl((string)AlgorithmIdentifier);
                    break;

                case CarmaHashAlgNameIdentifierType.Name:
                    HashAlgOid = (string)AlgorithmIdentifier;
                    break;

                case CarmaHashAlgNameIdentifierType.Certificate:
                    cert = (CarmaX509Certificate)AlgorithmIdentifier;
                    break;

                case CarmaHashAlgNameIdentifierType.OID:
                    HashAlgOid = (string)AlgorithmIdentifier;
                    break;
            }

            // For example, with an OID identifier cert keeps its default value, so CertId becomes
            // an empty string rather than null.
            CertId = (cert != default(CarmaX509Certificate)) ? cert.CertID : string.Empty;
        }

        #endregion Вспомогательные методы
    }
}
