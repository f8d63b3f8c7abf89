using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Oid = System.ValueTuple<string, string>;
using System.Xml.Serialization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.ConstrainedExecution;

namespace Briraria.Carma.Cryptography
{
}
