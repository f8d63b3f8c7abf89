/*
 * Holds the fields of one parsed ASN.1 element: its tag class, constructed flag and tag number, a
 * display name, the header and content lengths, and both the whole encoded element and its content
 * bytes. It is a plain property bag, and nothing in the library fills or checks these values.
 */
namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 表示已經解析的 ASN1 結構
    /// </summary>
    public class Asn1ItemData
    {
        /// <summary>
        /// 獲取標籤類型.
        /// </summary>
        public TagClasses TagClass
        {
            get;
            set;
        }

        /// <summary>
        /// 是否構造類型
        /// </summary>
        public TagConstructed TagConstructedFlag
        {
            get;
            set;
        }

        /// <summary>
        /// 標籤的編號
        /// </summary>
        public UniversalTags TagNumber
        {
            get;
            set;
        }

        /// <summary>
        /// 標籤的名稱
        /// </summary>
        public string TagName
        {
            get;
            set;
        }
        /// <summary>
        /// 頭部長度
        /// </summary>
        public long HeaderLength
        {
            get;
            set;
        }

        /// <summary>
        /// 獲取內容的長度
        /// </summary>
        public long BytesToParseLength
        {
            get;
            set;
        }

        /// <summary>
        /// 表示編碼後的數據
        /// </summary>
        public byte[] EncodedData
        {
            // Every setter is public and nothing ties EncodedData and BytesToParse to the two
            // lengths, so whoever fills the object keeps them consistent.
            get;
            set;
        }

        /// <summary>
        /// 表示編碼的原始主體內容
        /// </summary>
        public byte[] BytesToParse
        {
            get;
            set;
        }
    }
}
