/*
 * Holds a CMS signature blob, the data it covers, and the signatures the service client reports
 * for them. Loading asks the client for SignInfo entries and merges them into Signatures by ID.
 * Reloading after a new signing therefore keeps existing signature objects and appends only the
 * new ones. CreateNew starts an empty container from raw data. AddSignature and the co-sign path
 * send the current blobs to the client, get back a new signature blob, reload from it, and return
 * the last signature or co-signature added. The attached flag decides whether the data travels
 * inside the blob or beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 表示 CMS 簽章容器的類別
    /// </summary>
    public class CarmaCMSSignatureContainer : CarmaContextObject
    {
        /// <summary>
        /// 簽章成功字串值
        /// </summary>
        public const string SigValidString = "DONE Valid";

        /// <summary>
        /// 憑證有效字串值
        /// </summary>
        public const string CertValidString = "Valid";

        /// <summary>
        /// 憑證不合法的字串值，即 CRL 與 OCSP 驗證不合法時的值
        /// </summary>
        public const string CertInvalidString = "INVALID";

        /// <summary>
        /// 簽署時間鍵名
        /// </summary>
        public const string SignTimeKeyString = "SignTime";

        /// <summary>
        /// UTC 簽署時間鍵名
        /// </summary>
        public const string SignTimeUTCKeyString = "SignTimeUTC";

        /// <summary>
        /// 獲取簽章集合
        /// </summary>
        public List<CarmaCMSSignature> Signatures
        {
            get;
            set;
        }

        /// <summary>
        /// 獲取或設置當前已被簽的簽章的資料
        /// </summary>
        public byte[] SignatureData
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取或設置已被簽的資料
        /// </summary>
        public byte[] SignedData
        {
            get;
            private set;
        }

        /// <summary>
        /// 是否為 attach (簽章為附加於資料之上)
        /// </summary>
        public bool IsAttached
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取一個值表示是否已被簽章
        /// </summary>
        public bool IsSigned
        {
            get
            {
                // True once any top-level signature is loaded; AddSignature uses it to choose
                // between a first signature and an added one.
                return Signatures != null && Signatures.Count > 0;
            }
        }

        /// <summary>
        /// 創建 CARMA CMS 簽章容器實例
        /// </summary>
        /// <param name="cryptoContext"></param>
        public CarmaCMSSignatureContainer(CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
            {
                context = cryptoContext;
            }
            Signatures = new List<CarmaCMSSignature>();
        }

        /// <summary>
        /// 通過已知的簽章數據及其原始資料簽章來載入簽名信息
        /// </summary>
        /// <param name="signature">簽章數據</param>
        /// <param name="data">原始資料</param>
        public virtual void Load(byte[] signature, byte[] data)
        {
            // The detached form passes the original data first and the signature second; the
            // attached form below puts the blob in the data position with null.
            var signInfoArray = context.CarmaClient.GetSignInfo(data, signature);
            // Signatures are merged before the blobs are stored, so if the client throws,
            // SignatureData and SignedData keep their earlier values.
            ParseSignInfoArray(signInfoArray);
            SignatureData = signature;
            SignedData = data;
            IsAttached = false;
        }

        /// <summary>
        /// 通過附加簽章數據來載入簽章資訊
        /// </summary>
        /// <param name="attachedSignature">附加在原始資料上的簽章數據</param>
        public void Load(byte[] attachedSignature)
        {
            var signInfoArray = context.CarmaClient.GetSignInfo(attachedSignature, null);
            ParseSignInfoArray(signInfoArray);
            SignatureData = attachedSignature;
            // Data is extracted from the blob only when none is known yet, so attached data set by
            // CreateNew or by an earlier load is kept across reloads.
            if (SignedData == null)
            {
                SignedData = context.CarmaClient.GetSignedData(SignatureData);
            }
            IsAttached = true;
        }

        /// <summary>
        /// 此方法解析簽章資訊
        /// </summary>
        /// <param name="info">簽章資訊陣列</param>
        private void ParseSignInfoArray(SignInfo[] info)
        {
            // Looking up by ID makes repeated loads keep known signatures: a known ID only has its
            // co-signers merged and its index refreshed.
            for (int i = 0; i < info.Length; i++)
            {
                var id = info[i].SignId;
                if (string.IsNullOrEmpty(id))
                {
                    // An empty ID falls back to the array position, so the second entry becomes
                    // "1". The same string is given to the new signature, so the next load matches
                    // it again.
                    id = Convert.ToString(i);
                }

                var oldsig = this.Signatures.Find(p => p.Id == id);
                if(oldsig == null)
                {
                    var signature = new CarmaCMSSignature(info[i], context);
                    if (string.IsNullOrEmpty(signature.Id))
                    {
                        signature.Id = id;
                    }
                    // Container and Index are set here because AddCoSignature on the signature
                    // depends on both.
                    signature.Container = this;
                    signature.Index = i;
                    this.Signatures.Add(signature);
                }
                else
                {
                    oldsig.ParseCoSignatures(info[i].CoSigners);
                    oldsig.Index = i;
                }
            }
        }

        /// <summary>
        /// 重新載入簽章
        /// </summary>
        /// <param name="signature">簽章數據</param>
        private void ReloadSignature(byte[] signature)
        {
            // A reload keeps the container's current mode; the detached branch pairs the new blob
            // with the stored SignedData.
            if (IsAttached)
            {
                Load(signature);
                return;
            }

            Load(signature, SignedData);
        }

        /// <summary>
        /// 通過原始資料開始創建一個新的簽章容器
        /// </summary>
        /// <param name="data">原始資料</param>
        /// <param name="isAttached">是否必須為 attach (簽章要附加於原始資料之上)</param>
        /// <param name="cryptoContext">CA 通訊端上下文物件</param>
        /// <returns>返回已創建的簽章文件實例</returns>
        public static CarmaCMSSignatureContainer CreateNew(byte[] data, bool isAttached = false, CarmaCryptoServiceContext cryptoContext = null)
        {
            // No signature exists yet, so SignatureData stays null until the first AddSignature.
            var container = new CarmaCMSSignatureContainer(cryptoContext);
            container.SignedData = data;
            container.IsAttached = isAttached;
            return container;
        }

        /// <summary>
        /// 通過簽章者使用其憑證數據提供之雜湊直接簽章運算
        /// </summary>
        /// <param name="comment">使用者提供之註解</param>
        /// <param name="uri">指定的URI，一個已申請UUID的URN，必須全小寫</param>
        /// <param name="certificate">進行簽章的憑證實例(附有已讀取 <see cref="CarmaX509Store.P12File"/>私鑰)</param>
        /// <returns>返回簽章實例</returns>
        public virtual CarmaCMSSignature AddSignature(string comment, string uri, CarmaX509Certificate certificate)
        {
            certificate.SelectStore();
            byte[] signedResult = null;
            // Read before signing, so a container that already holds signatures gets an added
            // signature instead of a first one.
            var isCoSignature = this.IsSigned;
            if (IsAttached)
            {
                // In attached mode, an added signature is made over the existing blob, which
                // already carries the data, while a first signature is made over the raw data.
                // Both request the full certificate chain.
                signedResult = context.CarmaClient.Sign2(isCoSignature ? SignatureData : SignedData, null, certificate.CertID, CertInclude.FullChain, IsAttached, isCoSignature, comment, uri);
            }
            else
            {
                // Detached mode always sends the raw data plus the current signature blob, which
                // is null for the first signature.
                signedResult = context.CarmaClient.Sign2(SignedData, SignatureData, certificate.CertID, CertInclude.FullChain, IsAttached, isCoSignature, comment, uri);
            }

            ReloadSignature(signedResult);
            // Returns the last entry of Signatures. This is the new signature only when the reload
            // added it under an ID not seen before.
            return this.Signatures.Last();
        }

        /// <summary>
        /// 通過簽章從簽署者使用其憑證數據進行直接簽章運算
        /// </summary>
        /// <param name="comment">使用者提供之註解 (不指定或<see langword="null"/>)</param>
        /// <param name="uri">指定的URI，一個已申請UUID的URN，必須全小寫</param>
        /// <param name="certificate">進行簽章的憑證實例(附有已讀取 <see cref="CarmaX509Store.P12File"/>私鑰)</param>
        /// <param name="signature">被複簽的簽章</param>
        /// <returns>返回簽章實例</returns>
        internal CarmaCMSSignature AddCounterSignature(string comment, string uri, CarmaX509Certificate certificate, CarmaCMSSignature signature)
        {
            certificate.SelectStore();
            // The target signature is chosen by its Index from the last load, and the request
            // includes no certificates.
            var signedResult = context.CarmaClient.CoSign(SignatureData, certificate.CertID, CertInclude.No, (uint)signature.Index, IsAttached, comment, uri);
            ReloadSignature(signedResult);
            // After the reload, ParseCoSignatures on the existing signature object appends the new
            // co-signature last, so it is found here.
            return signature.CoSignatures.Last();
        }
    }
}
