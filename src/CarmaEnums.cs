/*
 * Holds two integer enums: how a hash algorithm is identified, whether by name, URL, OID or
 * certificate, and how much the crypto service logs, from nothing to everything.
 */
using System;
using System.Security.Cryptography;

using Oid = System.ValueTuple<string, string>;
using System.Security.Cryptography.X509Certificates;

using static System.FormattableString;

namespace Briraria.Carma.Cryptography
{
    public enum CarmaHashAlgNameIdentifierType : int
    {
        Name = 0,
        Url = 1,
        OID = 2,
        Certificate = 3
    }

    public enum CarmaCryptoServiceLogMode : int
    {
        NO = 0,
        ERRORS = 1,
        FULL = 2
    }
}
