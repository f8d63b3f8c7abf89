using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Oid = System.ValueTuple<string, string>;

namespace Briraria.Carma.Cryptography
{
}
