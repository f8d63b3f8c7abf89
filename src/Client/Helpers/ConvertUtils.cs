using System;
using System.IO;

namespace Briraria.Carma.Cryptography.Client.Helpers
{
    public static class ConvertUtils
    {
        /// <summary>
        /// Байты из шестнадцатеричной строки (две цифры на байт)
        /// </summary>
        public static byte[] StringToByteArrayFastest(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }

    public static class BrirariaBase64Utils
    {
        /// <summary>
        /// Содержимое потока в Base64
        /// </summary>
        public static string ToBase64(Stream stream) => Convert.ToBase64String(DataStreamHelper.ReadAllBytes(stream));
    }
}
