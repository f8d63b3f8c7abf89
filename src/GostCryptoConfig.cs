using System;
using System.Security.Cryptography;
using Briraria.Carma.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Xml.Serialization;
using BCrypt = Briraria.Carma.Cryptography.BouncyCastle;
using Oid = System.ValueTuple<string, string>;

namespace Briraria.Carma.Cryptography
{
}
