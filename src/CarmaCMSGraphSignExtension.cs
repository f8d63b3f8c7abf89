/*
 * Marks the signature-image extension; parsing adds nothing beyond the base behaviour.
 */
namespace Briraria.Carma.Cryptography
{
    /// <summary>
    /// 手繪簽名圖章延伸屬性類
    /// </summary>
    public class CarmaCMSGraphSignExtension : CarmaCMSSignatureExtension
    {
        internal override void ParseData()
        {
            base.ParseData();
        }
    }
}
