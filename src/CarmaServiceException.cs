/*
 * Exception for failures of the cryptographic service. It keeps numeric result codes as constants
 * and has a constructor that builds a Russian message from an operation name and a detail text
 * using DefaultMessageStringFormat.
 */
using System;

namespace Briraria.Carma.Cryptography
{
    public class CarmaServiceException : Exception
    {
        public const int CARMA_SUCCESS = 0;
        public const int CARMA_E_FILE = 0x00003EE5;
        public const int CARMA_E_STORE = 0x00003EE6;
        public const int CARMA_E_FINDCERT = 0x00003EE8;
        public const int CARMA_E_VERIFY = 0x00003EED;
        public const int CARMA_E_BADCERT = 0x00003EFB;
        public const int CARMA_E_NOVERIFY = 0x00003F47;
        public const int CARMA_E_CERT_TRUST_NO_ERROR = 0x00003F48;
        public const int FACILITY_CARMA = 200;

        /// <summary>
        /// Строка формата, используемая для сообщений об ошибках криптографического сервиса.
        /// </summary>
        public const string DefaultMessageStringFormat = "Не удалось {0}! Сообщение об ошибке: {1}";

        public CarmaServiceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public CarmaServiceException(string message) : base(message)
        {
        }

        /// <summary>
        /// The operation name fills {0} and the message fills {1}. For example, "подписать данные"
        /// and "X" give "Не удалось подписать данные! Сообщение об ошибке: X". The inner exception
        /// is passed to the base constructor.
        /// </summary>
        public CarmaServiceException(string operationName, string message, Exception innerException) :
            this(String.Format(DefaultMessageStringFormat, operationName, message), innerException)
        {
        }
    }
}
