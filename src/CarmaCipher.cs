/*
 * Wraps the service client's digital-envelope operations: it encrypts data for one or several
 * recipient certificate IDs under a sender certificate, and decrypts with a recipient certificate
 * ID. Each call goes straight to the client held by the context, so the result and any failure
 * come from that client unchanged. Without a context argument, the shared default context is used.
 */
using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 數位信封加解密類
    /// </summary>
    public class CarmaCipher : CarmaContextObject
    {
        /// <summary>
        /// 創建數位信封加解密實例
        /// </summary>
        /// <param name="cryptoContext">CA 通訊端上下文物件</param>
        public CarmaCipher(CarmaCryptoServiceContext cryptoContext = null)
        {
            // A null argument keeps the default context that the base field initializer assigned,
            // so the cipher then uses the default context's client.
            if (cryptoContext != null)
            {
                context = cryptoContext;
            }
        }

        /// <summary>
        /// 加密資料
        /// </summary>
        /// <param name="data">要被加密的資料</param>
        /// <param name="senderCertId">發送方簽章憑證識別碼</param>
        /// <param name="recipientCertId">接收方加密憑證識別碼</param>
        /// <returns>返回加密後的資料，若失敗則拋出 <see cref="CarmaServiceException"/>異常</returns>
        public byte[] EncryptData(byte[] data, string senderCertId, string recipientCertId)
        {
            // The single ID is wrapped in a one-element array, so both overloads reach the same
            // client call.
            return context.CarmaClient.Encrypt(data, senderCertId, new string[] { recipientCertId });
        }

        /// <summary>
        /// 加密資料
        /// </summary>
        /// <param name="data">要被加密的資料</param>
        /// <param name="senderCertId">發送方簽署憑證識別碼</param>
        /// <param name="recipientCertIds">多個接收方憑證識別碼</param>
        /// <returns>返回加密後的資料，若失敗則拋出 <see cref="CarmaServiceException"/>異常</returns>
        public byte[] EncryptData(byte[] data, string senderCertId, string[] recipientCertIds)
        {
            return context.CarmaClient.Encrypt(data, senderCertId, recipientCertIds);
        }

        /// <summary>
        /// 解密資料
        /// </summary>
        /// <param name="encData">已加密的資料</param>
        /// <param name="recipientCertId">接收方憑證識別碼</param>
        /// <returns>返回解密後的資料，若失敗則拋出 <see cref="CarmaServiceException"/>異常</returns>
        public byte[] DecryptData(byte[] encData, string recipientCertId)
        {
            return context.CarmaClient.Decrypt(encData, recipientCertId);
        }

    }
}
