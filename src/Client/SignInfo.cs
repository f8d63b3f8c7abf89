using Briraria.Carma.Cryptography.Client.Helpers;
using Briraria.Carma.Cryptography.Std.Client.Extensions;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Информация о подписи файла
    /// </summary>
    public class SignInfo
    {
        /// <summary>
        /// Идентификатор подписи
        /// </summary>
        public string SignId { get; set; }

        /// <summary>
        /// Коммментарий при подписи файла
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Путь к подписываемому файлу в виде URI
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Дата и время подписи
        /// </summary>
        public DateTime SignTime { get; set; }

        /// <summary>
        /// Дата и время в формате UTC подписи
        /// </summary>
        public DateTime SignTimeUTC { get; set; }

        /// <summary>
        /// Алгоритм подписи в виде OID
        /// </summary>
        public Oid SignAlg { get; set; }

        /// <summary>
        /// Алгоритм хэширования в виде OID
        /// </summary>
        public Oid HashAlg { get; set; }
        
        /// <summary>
        /// Присоединённая подпись 
        /// </summary>
        public bool IsAttached { get; set; }

        /// <summary>
        /// Описание результата проверки подписи
        /// </summary>
        [AltName("VerifyResultEx")]
        public VerifyResult VerifyResult { get; set; }

        /// <summary>
        /// Атрибутный сертификат
        /// </summary>
        public AttrCertInfo AttrCert { get; set; }

        /// <summary>
        /// Контрассинаторы
        /// </summary>
        public SignInfo[] CoSigners { get; set; } = new SignInfo[0];

        /// <summary>
        /// Сертификат открытого ключа подписи
        /// </summary>
        public CertInfo SignCert { get; set; }

        public Dictionary<string, object> SourceDictionary { get; set; }

        /// <summary>
        /// Расширения подписи CMS
        /// </summary>
        public CarmaCMSSignatureExtension[] Extensions { get; set; } = new CarmaCMSSignatureExtension[0];

        public static SignInfo ParseDictionary(Dictionary<string, object> dictionary)
        {
            var result = SerializableHelper.ParseDictionary<SignInfo>(dictionary);
            if (result == null)
                return null;

            result.SourceDictionary["SignTime"] = result.SignTime;
            result.SourceDictionary["SignTimeUTC"] = result.SignTimeUTC;
            
            FixDictionary(result);

            return result;
        }

        private static void FixDictionary(SignInfo signInfo)
        {
            if (signInfo.AttrCert != null)
            {
                if(signInfo.SourceDictionary.ContainsKey("AttrCert"))
                {
                    var attrCertDict = (Dictionary<string, object>)signInfo.SourceDictionary["AttrCert"];

                    if (attrCertDict.ContainsKey("Attributes"))
                    {
                        attrCertDict["Attributes"] = signInfo.AttrCert.Attributes;
                    }

                    if (attrCertDict.ContainsKey("Extensions"))
                    {
                        attrCertDict["Extensions"] = signInfo.AttrCert.Extensions;
                    }

                    signInfo.SourceDictionary["AttrCert"] = attrCertDict;
                }         
            }
        }
    }
}
