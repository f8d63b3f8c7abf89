namespace Briraria.Carma.Cryptography.Client
{
    using Briraria.Carma.Cryptography.Client.Helpers;
    using Briraria.Carma.Cryptography.Std.Client.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Информация об СОС
    /// </summary>
    public class CrlInfo
    {
        /// <summary>
        /// Идентификатор ключа издателя СОС
        /// </summary>
        [AltName("AuthorityKeyId")]
        public string m_AuthorityKeyId { get; set; }

        /// <summary>
        /// Издатель СОС
        /// </summary>
        [AltName("Issuer")]
        public string m_Issuer { get; set; }

        /// <summary>
        /// Издатель СОС в формате X500
        /// </summary>
        [AltName("X500NameIssuer")]
        public string m_X500NameIssuer { get; set; }

        /// <summary>
        /// Идентификатор издателя по OID
        /// </summary>
        [AltName("OIDIssuer")]
        public string m_OIDIssuer { get; set; }

        /// <summary>
        /// Номер СОС
        /// </summary>
        [AltName("Number")]
        public int m_Number { get; set; }

        /// <summary>
        /// Действует от (дата и время)
        /// </summary>
        [AltName("ValidFrom")]
        public DateTime m_ValidFrom { get; set; }

        /// <summary>
        /// Действует от (дата и время по UTC)
        /// </summary>
        [AltName("ValidFromUTC")]
        public DateTime m_ValidFromUTC { get; set; }

        /// <summary>
        /// Действует до (дата и время)
        /// </summary>
        [AltName("ValidTo")]
        public DateTime m_ValidTo { get; set; }

        /// <summary>
        /// Действует до (дата и время по UTC)
        /// </summary>
        [AltName("ValidToUTC")]
        public DateTime m_ValidToUTC { get; set; }

        /// <summary>
        /// Данные СОС        
        /// </summary>
        [AltName("RawData")]
        public byte[] m_RawData { get; set; }

        /// <summary>
        /// Идентификаторы отозваннных сертификатов
        /// </summary>
        public List<string> m_RevokedCertsId { get; set; }

        public Dictionary<string, object> SourceDictionary { get; set; }

        /// <summary>
        /// Extensions collection
        /// </summary>
        public CertExtension[] Extensions { get; set; }

        public static CrlInfo ParseDictionary(Dictionary<string, object> dictionary)
        {
            var result = SerializableHelper.ParseDictionary<CrlInfo>(dictionary);
            if (result == null)
                return null;

            if(dictionary.ContainsKey("RevokedCerts"))
            {
                var revokedCertsDict = (Dictionary<string, object>)dictionary["RevokedCerts"];
                var revokedCertIds = revokedCertsDict.Values.ToArray();
                result.m_RevokedCertsId = revokedCertIds.Select(p => (string)p).ToList();
            }

            if (dictionary.TryGetValue("Extensions", out var extensions) && extensions is Dictionary<string, object> extensionsList)
            {
                var dictList = extensionsList.Values.OfType<Dictionary<string, object>>().ToList();
                result.Extensions = dictList.Select(e => e.ToCertExtension()).ToArray();
            }

            result.SourceDictionary["ValidFrom"] = result.m_ValidFrom;
            result.SourceDictionary["ValidFromUTC"] = result.m_ValidFromUTC;
            result.SourceDictionary["ValidTo"] = result.m_ValidTo;
            result.SourceDictionary["ValidToUTC"] = result.m_ValidToUTC;
            return result;
        }
    }
}
