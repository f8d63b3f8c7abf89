using System;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using static System.FormattableString;

using Oid = System.ValueTuple<string, string>;

using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography
{
}
