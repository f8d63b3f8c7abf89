/*
 * Holds a certificate description received from the service as a dictionary. ParseDictionary fills
 * the properties through SerializableHelper, then handles the values that need their own parsing:
 * a CertId fallback, the public key and hash-algorithm OIDs from text, the X500 subject, and the
 * extensions. Last, it writes the typed tags and dates back into SourceDictionary. Expired judges
 * validity from the chain status flags and the UTC validity dates.
 */
namespace Briraria.Carma.Cryptography.Client
{
    using Briraria.Carma.Cryptography.Client.Helpers;
    using Briraria.Carma.Cryptography.Client.Converters;
    using Briraria.Carma.Cryptography.Std.Client.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.Json.Serialization;
    /// <summary>
    /// Информация о сертификате
    /// </summary>
    public class CertInfo
    {
        /// <summary>
        /// Версия формата
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Идентификатор сертификата
        /// </summary>
        public string CertId { get; set; }

        /// <summary>
        /// Есть закрытый ключ
        /// </summary>
        public bool HasPrivateKey { get; set; }

        /// <summary>
        /// Статус построения цепочки
        /// </summary>
        [AltName("ValidityNumber")]
        public X509ChainStatusFlags ValidityStatus { get; set; }

        /// <summary>
        /// Действительность
        /// </summary>
        public string Validity { get; set; }

        /// <summary>
        /// Серийный номер
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Алгоритм подписи по OID
        /// </summary>
        public Oid SignatureAlg { get; set; }

        /// <summary>
        /// Открытый ключ
        /// </summary>
        [JsonConverter(typeof(PublicKeyConverter))]
        public PublicKey PublicKey { get; set; }

        /// <summary>
        /// Алгоритм хеширования ключа по OID
        /// </summary>
        public Oid[] HashAlgs { get; set; }

        /// <summary>
        /// Издатель сертификата
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// Имя субъекта сертификата
        /// </summary>
        [AltName("Description")]
        public string Subject { get; set; }

        /// <summary>
        /// Имя субъекта сертификата в формате X500
        /// </summary>
        [AltName("X500Description")]
        public string X500Subject { get; set; }

        /// <summary>
        /// Имя издателя по X500
        /// </summary>
        public string X500NameIssuer { get; set; }

        /// <summary>
        /// Действителен от (дата и время)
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
        /// Действителен до (дата и время по UTC)
        /// </summary>
        public DateTime ValidToUTC { get; set; }

        /// <summary>
        /// Сертификат издателя
        /// </summary>
        public CertInfo IssuerCert { get; set; }

        /// <summary>
        /// Данные сертификата
        /// </summary>
        public byte[] RawData { get; set; }

        /// <summary>
        /// Расширения сертификата
        /// </summary>
        public CertExtension[] Extensions { get; set; } = new CertExtension[0];

        /// <summary>
        /// Property for storing keys and values of subject
        /// </summary>
        public Dictionary<string, string> SubjectTags { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Property for storing keys and values of sertificate issuer
        /// </summary>
        public Dictionary<string, string> IssuerTags { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Property for storing keys and values of sertificate dictionary
        /// </summary>
        public Dictionary<string, object> SourceDictionary { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Вычисляет истек ли срок сертификата (клиенских функций проверки нет)
        /// </summary>
        public bool Expired
        {
            // True when the chain status has NotTimeValid; otherwise false only if ValidFromUTC <=
            // now <= ValidToUTC, both ends inclusive. Example: with no NotTimeValid flag but
            // ValidToUTC an hour ago, the date check still gives true.
            get
            {
                if ((ValidityStatus & X509ChainStatusFlags.NotTimeValid) != X509ChainStatusFlags.NotTimeValid)
                {
                    if (ValidFromUTC <= DateTime.UtcNow)
                    {
                        if (ValidToUTC >= DateTime.UtcNow)
                            return false;
                    }

                    return true;
                }

                return true;
            }
        }

        /// <summary>
        /// Парсинг словаря
        /// </summary>
        public static CertInfo ParseDictionary(Dictionary<string, object> dictionary)
        {
            // A null helper result is the only case in which this method returns null.
            var result = SerializableHelper.ParseDictionary<CertInfo>(dictionary);
            if (!Validation(result))
                return null;

            if (string.IsNullOrEmpty(result.CertId))
            {
                // Without a CertId, the id becomes Serial and Issuer joined with no separator, so
                // "01AB" and "CN=Test" give "01ABCN=Test"; string concatenation treats a null part
                // as empty.
                result.CertId = result.Serial + result.Issuer;
            }

            // These overwrite whatever the helper assigned. PublicKey ends up null when any of its
            // three entries is missing or empty, and HashAlgs ends up empty when its entry is
            // missing or not a string.
            result.PublicKey = ParsePublicKey(dictionary);
            result.HashAlgs = ParseHashAlgs(dictionary);

            // This entry takes precedence over whatever X500Subject held; a present non-string
            // value makes the cast throw InvalidCastException, and a null value sets null.
            if(dictionary.ContainsKey("X500NameDescription"))
            {
                result.X500Subject = (string)dictionary["X500NameDescription"];
            }

            // Only dictionary-valued entries become extensions, in the enumeration order of the
            // values, and keys are ignored. Without a dictionary under "Extensions", Extensions
            // keeps what it held.
            if (dictionary.TryGetValue("Extensions", out var extensions) && extensions is Dictionary<string, object> extensionsList)
            {
                var dictList = extensionsList.Values.OfType<Dictionary<string, object>>().ToList();
                result.Extensions = dictList.Select(e => e.ToCertExtension()).ToArray();
            }
            
            // Runs last so that SourceDictionary reflects the tags and dates as parsed.
            FixDictionary(result);

            return result;
        }

        /// <summary>
        /// Only a null result fails validation.
        /// </summary>
        private static bool Validation(CertInfo certInfo)
        {
            if (certInfo == null)
                return false;

            return true;
        }

        private static void FixDictionary(CertInfo certInfo)
        {
            // Tag entries are replaced only where SourceDictionary already has them, with copies
            // typed Dictionary<string, object>. The four date keys are always written, overwriting
            // any existing values.
            if (certInfo.SourceDictionary.ContainsKey("SubjectTags"))
            {
                certInfo.SourceDictionary["SubjectTags"] = certInfo.SubjectTags.ToDictionary(k => k.Key, k => (object)k.Value);
            }

            if (certInfo.SourceDictionary.ContainsKey("IssuerTags"))
            {
                certInfo.SourceDictionary["IssuerTags"] = certInfo.IssuerTags.ToDictionary(k => k.Key, k => (object)k.Value);
            }

            certInfo.SourceDictionary["ValidFrom"] = certInfo.ValidFrom;
            certInfo.SourceDictionary["ValidFromUTC"] = certInfo.ValidFromUTC;
            certInfo.SourceDictionary["ValidTo"] = certInfo.ValidTo;
            certInfo.SourceDictionary["ValidToUTC"] = certInfo.ValidToUTC;
        }

        /// <summary>
        /// The entry is text with one algorithm per CRLF-separated line, and each line is cut at
        /// its first " (" and trimmed to give the OID value. Example: "1.2.3 (name)\r\n4.5.6" gives
        /// OIDs 1.2.3 and 4.5.6.
        /// </summary>
        private static Oid[] ParseHashAlgs(Dictionary<string, object> dictionary)
        {
            if(!dictionary.TryGetValue("PublicKeyHashAlgs", out var hashAlgs) || !(hashAlgs is string hashAlgStrs))
                return Array.Empty<Oid>();

            var strSplit = hashAlgStrs.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var hashAlgOids = new List<Oid>(strSplit.Length);
            foreach(var term in strSplit)
            {
                var oidIdx = term.IndexOf(" (", StringComparison.Ordinal);
                string oid;
                // oidIdx > 0 keeps a line that starts with " (" whole. The emptiness check runs
                // before trimming, so a line of spaces yields an Oid with an empty value.
                if(oidIdx > 0)
                {
                    oid = term.Substring(0, oidIdx);
                }
                else
                {
                    oid = term;
                }

                if(!string.IsNullOrEmpty(oid))
                {
                    hashAlgOids.Add(new Oid(oid.Trim()));
                }
            }

            return hashAlgOids.ToArray();
        }

        private static PublicKey ParsePublicKey(Dictionary<string, object> dictionary)
        {
            // All three entries must exist and be non-empty strings; a cast throws if an entry is
            // present but not a string.
            if(dictionary.ContainsKey("PublicKeyAlg") && dictionary.ContainsKey("PublicKey") && dictionary.ContainsKey("PublicKeyParams"))
            {
                var publicKey = (string)dictionary["PublicKey"];
                var publicKeyAlg = (string)dictionary["PublicKeyAlg"];
                var publicKeyParams = (string)dictionary["PublicKeyParams"];

                if(!string.IsNullOrEmpty(publicKeyAlg) && !string.IsNullOrEmpty(publicKey) && !string.IsNullOrEmpty(publicKeyParams))
                {
                    Oid publicKeyOid;
                    // The algorithm text is cut at " (" as with the hash algorithms, but it is not
                    // trimmed.
                    var oidIdx = publicKeyAlg.IndexOf(" (", StringComparison.Ordinal);
                    if(oidIdx > 0)
                    {
                        publicKeyOid = new Oid(publicKeyAlg.Substring(0, oidIdx));
                    }
                    else
                    {
                        publicKeyOid = new Oid(publicKeyAlg);
                    }

                    // Key and parameters are hex text, two digits per byte, and an odd trailing
                    // digit is dropped: "0A1" gives the single byte 0x0A. Both encodings below are
                    // tagged with the algorithm OID.
                    var publicKeyBytes = ConvertUtils.StringToByteArrayFastest(publicKey);
                    var publicKeyParamsBytes = ConvertUtils.StringToByteArrayFastest(publicKeyParams);
                    return new PublicKey(publicKeyOid, new AsnEncodedData(publicKeyOid, publicKeyParamsBytes), new AsnEncodedData(publicKeyOid, publicKeyBytes));
                }
            }

            return null;
        }
    }
}
