/*
 * Declares where a node sits relative to the root element, the kinds of reference target, and the
 * contract each canonicalizable node meets: write itself as text or feed a hash, given its
 * position and namespace context.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
    public enum DocPosition
    {
        BeforeRootElement = 0,
        InRootElement = 1,
        AfterRootElement = 2
    }

    internal interface ICanonicalizableNode
    {
        void Write(StringBuilder strBuilder, DocPosition docPos, AncestralNamespaceContextManager anc);
        void WriteHash(HashAlgorithm hash, DocPosition docPos, AncestralNamespaceContextManager anc);
        bool IsInNodeSet { get; set; }
    }

    enum ReferenceTargetType
    {
        UriReference,
        Stream,
        XmlElement
    }

}
