/*
 * Represents one signature read from a CMS container, built from a SignInfo that the service
 * client returns. The SignInfo constructor copies the ID, comment, URI, verification results,
 * times and algorithms. It then turns nested co-signer entries into child signatures that link
 * back through ParentSignature. The container sets Container and Index after construction.
 * AddCoSignature relies on both, because it hands the work to the container, which reloads the
 * whole signature blob and returns the newest co-signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Carma.Cryptography.PKI;
using Briraria.Carma.Cryptography.Client;

namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// CMS 簽章類
    /// </summary>
    public class CarmaCMSSignature : CarmaContextObject
    {

        /// <summary>
        /// 獲取簽章的識別符號
        /// </summary>
        public string Id
        {
            get;
            internal set;
        }

        /// <summary>
        /// 簽章在簽章資訊陣列中的索引
        /// </summary>
        internal int Index
        {
            // Position in the SignInfo array from the last load. The container passes it to the
            // co-sign call to pick which signature is counter-signed, and refreshes it on every
            // reload.
            get;
            set;
        }

        /// <summary>
        /// 簽章時的註解
        /// </summary>
        public string Comment
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取一個值知道簽署無誤
        /// <remarks>說明：<para/>
        /// 若 <see cref="IsValid"/> 為 True 則明簽章值無誤</remarks>
        /// </summary>
        public bool IsValid
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取一個值說明簽章憑證是否有效
        /// </summary>
        public bool IsCertValid
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取簽章資訊詳情
        /// </summary>
        public string ValidInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取簽章時間
        /// </summary>
        public DateTime SignTime
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取UTC時間
        /// </summary>
        public DateTime SignTimeUTC
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取簽章所屬的容器物件實例
        /// </summary>
        internal CarmaCMSSignatureContainer Container
        {
            // Set only by the container when it parses loaded data; AddCoSignature needs it to be
            // set.
            get;
            set;
        }

        /// <summary>
        /// 簽章時的資訊 URl
        /// </summary>
        public string URI
        {
            get;
            private set;
        }

        /// <summary>
        /// 簽章演算法
        /// </summary>
        public string SignatureAlgorithm
        {
            get;
            private set;
        }

        /// <summary>
        /// 雜湊演算法
        /// </summary>
        public string HashAlgorithm
        {
            get;
            private set;
        }

        /// <summary>
        /// 獲取複簽父簽章
        /// </summary>
        public CarmaCMSSignature ParentSignature
        {
            get;
            private set;
        }

        /// <summary>
        /// 是否複簽
        /// </summary>
        public bool IsCoSignature
        {
            get;
            private set;
        }

        /// <summary>
        /// 簽章時的憑證實例
        /// </summary>
        public CarmaX509Certificate Certificate
        {
            get;
            private set;
        }

        /// <summary>
        /// 簽章延伸屬性
        /// </summary>
        public List<CarmaCMSSignatureExtension> Extensions
        {
            get;
            set;
        }

        /// <summary>
        /// 獲取複簽集合
        /// </summary>
        public List<CarmaCMSSignature> CoSignatures
        {
            get;
            private set;
        }
        /// <summary>
        /// 創建 CARMA CMS 簽章實例
        /// </summary>
        /// <param name="cryptoContext">CA 通訊端上下文物件</param>
        public CarmaCMSSignature(CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
            {
                context = cryptoContext;
            }
            // Both lists start empty, so a signature built without SignInfo can still be
            // enumerated; the SignInfo constructor later replaces Extensions.
            CoSignatures = new List<CarmaCMSSignature>();
            Extensions = new List<CarmaCMSSignatureExtension>();
        }

        /// <summary>
        /// 由 <see cref="SignInfo"/> 構造簽章實例
        /// </summary>
        /// <param name="signInfo"><see cref="SignInfo"/> 實例</param>
        /// <param name="cryptoContext">CA 通訊端上下文物件</param>
        public CarmaCMSSignature(SignInfo signInfo, CarmaCryptoServiceContext cryptoContext = null)
            : this(cryptoContext)
        {
            Id = signInfo.SignId;
            URI = signInfo.Uri;
            Comment = signInfo.Comment;
            IsValid = signInfo.VerifyResult.IsSignValid;
            IsCertValid = signInfo.VerifyResult.IsCertValid;
            ValidInfo = signInfo.VerifyResult.ToString();
            SignTime = signInfo.SignTime;
            SignTimeUTC = signInfo.SignTimeUTC;
            SignatureAlgorithm = signInfo.SignAlg.Value;
            HashAlgorithm = signInfo.HashAlg.Value;
            // Co-signers are built with this instance's context.
            ParseCoSignatures(signInfo.CoSigners);
            // ToList copies the extensions into a new list; a null Extensions array on the
            // SignInfo throws here.
            Extensions = signInfo.Extensions.ToList();
            Certificate = new CarmaX509Certificate(signInfo.SignCert.CertId, null, context);
        }

        /// <summary>
        /// 解析複簽
        /// </summary>
        /// <param name="coSigns">複簽者敘述</param>
        internal void ParseCoSignatures(SignInfo[] coSigns)
        {
            // A null co-signer array adds nothing. On reload, only entries whose ID is not already
            // present are added, so existing child objects are kept.
            if (coSigns != null)
            {
                for (int i = 0; i < coSigns.Length; i++)
                {
                    var signature = new CarmaCMSSignature(coSigns[i], context);
                    if(string.IsNullOrEmpty(signature.Id))
                    {
                        // Co-signers without an ID are numbered from the end: with three entries,
                        // index 0 gets "3", index 1 gets "2" and index 2 gets "1".
                        signature.Id = Convert.ToString(coSigns.Length - i);
                    }
                    if (signature != null && CoSignatures.Find(p => p.Id == signature.Id) == null)
                    {
                        // Links each new child back to this signature and flags it, so callers can
                        // tell counter-signatures from top-level ones.
                        signature.ParentSignature = this;
                        signature.IsCoSignature = true;
                        CoSignatures.Add(signature);
                    }
                }
            }
        }

        /// <summary>
        /// 用簽章者的憑證幫整個簽章容器進行複簽
        /// </summary>
        /// <param name="comment">複簽註解</param>
        /// <param name="uri">指定的 URI</param>
        /// <param name="certificate">複簽憑證</param>
        /// <returns>返回新生成的複簽</returns>
        public CarmaCMSSignature AddCoSignature(string comment, string uri, CarmaX509Certificate certificate)
        {
            // The container co-signs and reloads. The result is the last entry of this object's
            // CoSignatures, so the reload must add the new co-signer to this same instance.
            return Container.AddCounterSignature(comment, uri, certificate, this);
        }
    }
}
