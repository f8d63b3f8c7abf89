using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
}
