using Briraria.Carma.Cryptography.Client.Helpers;
using Briraria.Carma.Cryptography.Std.Client.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Описание атрибутного сертификата
    /// </summary>
    public class AttrCertInfo
    {
        public int Version { get; set; } = 2;

        /// <summary>
        /// Идентификатор сертификата
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Серийный номер двоичного представления владельца сертификата
        /// </summary>
        public string HolderSerial { get; set; }

        /// <summary>
        /// Издатель сертификата
        /// </summary>
        public string HolderIssuer { get; set; }

        /// <summary>
        /// Идентификатор издателя по OID
        /// </summary>
        public string HolderOIDIssuer { get; set; }

        /// <summary>
        /// Имя издателя в формате X500
        /// </summary>
        public string HolderX500NameIssuer { get; set; }

        /// <summary>
        /// Статус сертификата
        /// </summary>
        public X509ChainStatusFlags Validity { get; set; }

        /// <summary>
        /// Кол-во ошибок при проверке сертификата
        /// </summary>
        public int ValidityNumber { get; set; }

        /// <summary>
        /// Hex-значние серийного номера
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Алгоритм подписи   
        /// </summary>
        public Oid SignatureAlg { get; set; }
        
        /// <summary>
        /// Алгоритм хеширования
        /// </summary>
        public Oid HashAlg { get; set; }

        /// <summary>
        /// Издатель сертификата
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// Идентификатор издателя сертификата по OID
        /// </summary>
        public string OIDIssuer { get; set; }

        /// <summary>
        /// Имя издателя в формате X500
        /// </summary>
        public string X500NameIssuer { get; set; }

        /// <summary>
        /// Действителен от (дата и время
        /// </summary>
        public DateTime ValidFrom { get; set; }

        /// <summary>
        /// Действителен от (дата и время по UTC)
        /// </summary>
        public DateTime ValidFromUTC { get; set; }

        /// <summary>
        /// Действителен до (дата и время)
        /// </summary>
        public DateTime ValidTo { get; set; }

        /// <summary>
        /// Действителен по (дата и время по UTC)
        /// </summary>
        public DateTime ValidToUTC { get; set; }

        /// <summary>
        /// Идентификатор сертификата издателя
        /// </summary>
        public string IssuerUniqueId { get; set; }

        /// <summary>
        /// Данные атрибутного сертификата
        /// </summary>
        public byte[] RawData { get; set; }

        /// <summary>
        /// Атрибуты атрибутного сертификата
        /// </summary>
        public AttributeInfo[] Attributes { get; set; } = new AttributeInfo[0];

        /// <summary>
        /// Описание ошибки при построении AttrCertInfo
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Расширение сертификата
        /// </summary>
        public CertExtension[] Extensions { get; set; } = new CertExtension[0];

        public Dictionary<string, string> IssuerTags { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> AttributesTags { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> HolderIssuerTags { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, object> SourceDictionary { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Вычисляет истек ли срок аттрибутного сертификата
        /// </summary>
        public bool Expired
        {
            get
            {
                if((Validity & X509ChainStatusFlags.NotTimeValid) != X509ChainStatusFlags.NotTimeValid)
                {
                    if (ValidFromUTC <= DateTime.UtcNow)
                    {
                        if (ValidToUTC >= DateTime.UtcNow)
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Парсинг словаря аттрибутного сертификата
        /// </summary>
        public static AttrCertInfo ParseDictionary(Dictionary<string, object> dictionary)
        {
            var result = SerializableHelper.ParseDictionary<AttrCertInfo>(dictionary);
            if(result == null)
                return null;

            if(dictionary.ContainsKey("AttributesTags"))
            {
                result.SourceDictionary["AttributesTags"] =
                    result.AttributesTags.ToDictionary(k => k.Key, k => (object)k.Value);                
            }

            if (dictionary.TryGetValue("Extensions", out var extensions) && extensions is Dictionary<string, object> extensionsList)
            {
                var dictList = extensionsList.Values.OfType<Dictionary<string, object>>().ToList();
                result.Extensions = dictList.Select(e => e.ToCertExtension()).ToArray();
            }

            FixDictionary(result);

            return result;
        }

        private static void FixDictionary(AttrCertInfo attrCert)
        {
            if (attrCert.SourceDictionary.ContainsKey("Attributes"))
            {
                attrCert.SourceDictionary["Attributes"] = attrCert.Attributes;
            }

            if (attrCert.SourceDictionary.ContainsKey("Extensions"))
            {
                attrCert.SourceDictionary["Extensions"] = attrCert.Extensions;
            }
        }
    }
}
