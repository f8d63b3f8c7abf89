/*
 * Describes one signature extension reported by the service client and picks its concrete type.
 * ParseDictionary reads four fixed keys. It creates the graph-sign or timestamp subclass when the
 * OID matches, and the base class otherwise. It then copies the values and calls ParseData, so a
 * subclass can turn Data into typed properties.
 */
using System.Collections.Generic;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 簽章延伸屬性類
    /// </summary>
    public class CarmaCMSSignatureExtension
    {
        /// <summary>
        /// 圖章延伸屬性
        /// </summary>
        public const string GraphSignExtensionOID = "1.2.840.113549.1.7.1";

        /// <summary>
        /// 時戳延伸屬性
        /// </summary>
        public const string TimeStampExtensionOID = "1.2.840.113549.1.9.16.2.14";

        /// <summary>
        /// 延伸屬性的 OID
        /// </summary>
        public string OID
        {
            get;
            set;
        }

        /// <summary>
        /// 延伸屬性解析過後的數據
        /// </summary>
        public object Data
        {
            get;
            set;
        }

        /// <summary>
        /// 延伸屬性的解析的字串
        /// </summary>
        public string IntrepetedString
        {
            get;
            set;
        }

        /// <summary>
        /// 延伸屬性名稱
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// 由延伸屬性字典構造延伸屬性
        /// </summary>
        /// <param name="dictionary">延伸屬性字典</param>
        /// <returns>返回延伸屬性對象</returns>
        public static CarmaCMSSignatureExtension ParseDictionary(Dictionary<string, object> dictionary)
        {
            // A null dictionary yields null. A missing key throws KeyNotFoundException from the
            // indexer, and a non-string value under a string key throws on the cast.
            if (dictionary == null)
            {
                return null;
            }

            var oid = (string)dictionary["ExtensionOID"];
            var data = dictionary["ExtensionInterpretedData"];
            var intrepeted = (string)dictionary["ExtensionInterpretedString"];
            var name = (string)dictionary["ExtensionName"];
            CarmaCMSSignatureExtension extension;

            // The OID must match a constant exactly; any other value keeps the base type, whose
            // ParseData does nothing.
            switch (oid)
            {
                case GraphSignExtensionOID:
                    extension = new CarmaCMSGraphSignExtension();
                    break;
                case TimeStampExtensionOID:
                    extension = new CarmaCMSTimeStampExtension();
                    break;
                default:
                    extension = new CarmaCMSSignatureExtension();
                    break;

            }

            // Fields are copied before ParseData runs, because subclasses read Data during it.
            extension.OID = oid;
            extension.Data = data;
            extension.IntrepetedString = intrepeted;
            extension.Name = name;
            extension.ParseData();
            return extension;
        }

        /// <summary>
        /// 解析數據使之成為一個Clr物件
        /// </summary>
        internal virtual void ParseData()
        {
        }
    }
}
