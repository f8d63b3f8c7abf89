namespace Briraria.Carma.Cryptography.Client
{
    using Briraria.Carma.Cryptography.Client.Helpers;
    using System.Collections.Generic;

    /// <summary>
    /// Атрибут атрибутного сертификата
    /// </summary>
    public class AttributeInfo
    {
        /// <summary>
        /// Имя атрибута по OID
        /// </summary>
        public string OidFriendlyName { get; set; } = string.Empty;

        /// <summary>
        /// Значение атрибута по OID
        /// </summary>
        public string OidValue { get; set; } = string.Empty;

        /// <summary>
        /// Данные атрибута
        /// </summary>
        public byte[] RawData { get; set; } = new byte[0];

        /// <summary>
        /// Форматированное описание атрибута в виде строки 
        /// </summary>
        public string FormattedData { get; set; } = string.Empty;

        public static AttributeInfo ParseDictionary(Dictionary<string, object> dictionary)
        {
            return SerializableHelper.ParseDictionary<AttributeInfo>(dictionary);
        }
    }
}
