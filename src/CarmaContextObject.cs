/*
 * Base for objects that use the service. Each object starts with the shared default context from
 * the field initializer, and subclass constructors replace it when given one. CarmaContext exposes
 * it read-only.
 */
namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 表示用來處理 CA 加解密的操作使用 <see cref="CarmaCryptoServiceContext"/> 上下文的類別
    /// </summary>
    public abstract class CarmaContextObject
    {
        /// <summary>
        /// 獲取當前實例所在的 <see cref="CarmaCryptoServiceContext"/>物件
        /// </summary>
        public CarmaCryptoServiceContext CarmaContext
        {
            get
            {
                return this.context;
            }
        }

        /// <summary>
        /// 當前所用的 <see cref="CarmaCryptoServiceContext"/>物件實例
        /// </summary>
        protected CarmaCryptoServiceContext context = CarmaCryptoServiceContext.DefaultInstance;
    }
}
