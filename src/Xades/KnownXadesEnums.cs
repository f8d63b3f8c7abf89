/*
 * Integer enums for how an OID qualifier is written (as a URI or a URN), which signature standard
 * applies (XML-DSig or XAdES), and the status of a time-stamp response.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Briraria.Carma.Cryptography.Xades
{
    public enum KnownQualifier : int
    {
        Uninitalized = 0,
        OIDAsURI = 1,
        OIDAsURN = 2
    }

    public enum KnownSignatureStandard : int
    {
        XmlDsig = 0,
        Xades = 1
    }

    public enum KnownTsaResponsePkiStatus : int
    {
        Granted = 0,
        GrantedWithMods = 1,
        Rejection = 2,
        Waiting = 3,
        RevocationWarning = 4,
        RevocationNotification = 5
    }
}
