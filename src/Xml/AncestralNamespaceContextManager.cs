using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
    /// <summary>
    /// The namespace context of a node's ancestors that a canonicalizable node writes against.
    /// </summary>
    internal class AncestralNamespaceContextManager
    {
    }
}
