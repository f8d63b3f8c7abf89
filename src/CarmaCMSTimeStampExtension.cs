/*
 * Parses a timestamp extension whose Data is a Base64 string of UTF-16 text holding key=value
 * pairs separated by semicolons. ParseData runs when the base factory has set the fields. It fills
 * the two times, TSA name, version, hash algorithm, hash bytes and serial from the matching keys.
 * Properties without a matching key keep their defaults.
 */
using System;
using System.Text;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 時戳延伸屬性類
    /// </summary>
    public class CarmaCMSTimeStampExtension : CarmaCMSSignatureExtension
    {
        /// <summary>
        /// 標誌本地時間
        /// </summary>
        private const string localTimeToken = "LocalTime";

        /// <summary>
        /// 標誌UTC時間
        /// </summary>
        private const string utcTimeToken = "UtcTime";

        /// <summary>
        /// 標誌時戳值
        /// </summary>
        private const string tsaToken = "Tsa";

        /// <summary>
        /// 獲取被時戳的雜湊值
        /// </summary>
        public byte[] HashValue
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取被時戳的雜湊演算法名稱
        /// </summary>
        public string HashAlg
        {
            get;
            private set;
        }

        /// <summary>
        /// 時戳時間 UTC 時間
        /// </summary>
        public DateTime UTCTime
        {
            get;
            private set;
        }

        /// <summary>
        /// 時戳時間 本地時間
        /// </summary>
        public DateTime LocalTime
        {
            get;
            private set;
        }

        /// <summary>
        /// 生成時戳實體的名稱
        /// </summary>
        public string TSAName
        {
            get;
            private set;
        }

        /// <summary>
        /// 時戳版本
        /// </summary>
        public string Version
        {
            get;
            private set;
        }

        /// <summary>
        /// 時戳的唯一序列號
        /// </summary>
        public string Serial
        {
            get;
            private set;
        }

        /// <summary>
        /// 原始數據字串
        /// </summary>
        public string DataString
        {
            get;
            private set;
        }

        /// <summary>
        /// 解析數據
        /// </summary>
        internal override void ParseData()
        {
            // With no data, every property stays at its default, for example DateTime.MinValue for
            // both times.
            if (Data == null)
            {
                return;
            }

            // Encoding.Unicode is UTF-16 little-endian. The cast throws if Data is not a string,
            // and FromBase64String throws on invalid Base64.
            this.DataString = Encoding.Unicode.GetString(Convert.FromBase64String((string)Data));
            var parts = DataString.Split(';');
            foreach (var part in parts)
            {
                // Splitting at the first '=' keeps any later '=' inside the value, and parts
                // without '=' are skipped. For Tsa="ABC", the key is Tsa and the value is ABC once
                // the quotes are trimmed.
                var index = part.IndexOf('=');
                if (index > -1)
                {
                    var key = part.Substring(0, index);
                    var value = part.Substring(index + 1, part.Length - index - 1);
                    value = value.Trim('\"');
                    // Keys match case-sensitively and unknown keys are ignored; a repeated key
                    // overwrites the earlier value.
                    switch (key)
                    {
                        case localTimeToken:
                            // DateTime.Parse uses the current culture and throws on an unparsable
                            // value, which stops the whole extension parse.
                            this.LocalTime = DateTime.Parse(value);
                            break;
                        case utcTimeToken:
                            this.UTCTime = DateTime.Parse(value);
                            break;
                        case tsaToken:
                            this.TSAName = value;
                            break;
                        case "Version":
                            this.Version = value;
                            break;
                        case "HashAlg":
                            this.HashAlg = value;
                            break;
                        case "HashValue":
                            this.HashValue = Client.Helpers.ConvertUtils.StringToByteArrayFastest(value);
                            break;
                        case "Serial":
                            this.Serial = value;
                            break;
                    }
                }
            }

            base.ParseData();
        }
    }
}
