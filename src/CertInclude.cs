/*
 * Defines how many certificates a signature includes: none, only the signer's, or the full chain.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Briraria.Carma.Cryptography
{
    public enum CertInclude
    {
        No = 0,
        OnlyEndCert = 1,
        FullChain =2
    }
}
