using Briraria.Carma.Cryptography.PKI;

namespace Briraria.Carma.Cryptography
{
}
