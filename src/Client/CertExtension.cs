using System.Security.Cryptography;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Расширение сертификата
    /// </summary>
    public class CertExtension
    {
        /// <summary>
        /// Значение OID
        /// </summary>
        public string OidValue { get; set; } = string.Empty;

        /// <summary>
        /// Имя по OID
        /// </summary>
        public string OidFriendlyName { get; set; } = string.Empty;

        /// <summary>
        /// Данные расширения сертификата
        /// </summary>
        public byte[] RawData { get; set; } = new byte[0];

        /// <summary>
        /// Форатированное значение расширения
        /// </summary>
        public string FormattedData { get; set; } = string.Empty;
    }
}
