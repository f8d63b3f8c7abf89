/*
 * Checks a transform that rewrites XML into a fixed form. Namespace prefixes are replaced by ns1,
 * ns2 and so on in order of first use, each namespace is declared on the first element that uses
 * it, and attributes are reordered. Comments, whitespace-only text and the XML declaration are
 * dropped, empty elements are written as start and end tags, and CDATA is kept. The transform
 * accepts an XmlDocument, a Stream or an XmlNodeList, and its output has to be a Stream. The class
 * is not in the service collection, because none of this needs the server.
 */
using System.Text;
using System.Xml;
using Briraria.Carma.Cryptography.Xml;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    public class XmlTransformTests
    {
        private const string Input =
            "<?xml version=\"1.0\"?><a:Root xmlns:a=\"urn:a\" xmlns:b=\"urn:b\" z=\"1\" b:y=\"2\" c=\"3\">\n" +
            "  <b:Child>text</b:Child>\n  <!-- comment -->\n</a:Root>";

        /// <summary>
        /// The attribute in the prefixed namespace comes first, then the unqualified ones in order,
        /// c before z.
        /// </summary>
        private const string Expected =
            "<ns1:Root xmlns:ns1=\"urn:a\" xmlns:ns2=\"urn:b\" ns2:y=\"2\" c=\"3\" z=\"1\">" +
            "<ns2:Child>text</ns2:Child></ns1:Root>";

        /// <summary>
        /// xmlns:x is declared on the root but used only by the child, so the output must move that
        /// declaration down to the child.
        /// </summary>
        private const string Inherited = "<a:R xmlns:a=\"urn:a\" xmlns:x=\"urn:x\"><a:C x:attr=\"1\" xml:lang=\"ru\"/></a:R>";

        private static string Output(object input)
        {
            var transform = new XmlDsigSmevGovRuTransform();
            transform.LoadInput(input);
            // GetOutput returns an object, and this cast relies on the default output being a
            // Stream.
            using (var output = (Stream)transform.GetOutput())
                return new StreamReader(output, Encoding.UTF8).ReadToEnd();
        }

        private static XmlDocument Document()
        {
            // Keeping whitespace makes sure the transform itself drops the whitespace-only text.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Input);
            return document;
        }

        [Fact]
        public void TransformRewritesPrefixesOrdersAttributesAndDropsWhitespace()
        {
            Assert.Equal(Expected, Output(Document()));
            Assert.Equal(Expected, Output(new MemoryStream(Encoding.UTF8.GetBytes(Input))));
            Assert.Equal("<ns1:R xmlns:ns1=\"urn:a\"><ns1:C xmlns:ns2=\"urn:x\" xml:lang=\"ru\" ns2:attr=\"1\"></ns1:C></ns1:R>", Output(new MemoryStream(Encoding.UTF8.GetBytes(Inherited))));
            Assert.Equal("<ns1:R xmlns:ns1=\"urn:a\"><![CDATA[a<b]]></ns1:R>", Output(new MemoryStream(Encoding.UTF8.GetBytes("<a:R xmlns:a=\"urn:a\"><![CDATA[a<b]]></a:R>"))));
        }

        [Fact]
        public void NodeListInputIsTransformedUnderItsOwnRoot()
        {
            var nodes = Document().SelectNodes("/*");
            // Selecting the root element as a node list must give the same output as the whole
            // document.
            Assert.Equal(Expected, Output(nodes));
            var document = new XmlDocument();
            document.LoadXml(Inherited);
            // Only the child is transformed, so the prefix for urn:a is declared on that child,
            // which becomes the top of the output.
            Assert.Equal("<ns1:C xmlns:ns1=\"urn:a\" xmlns:ns2=\"urn:x\" xml:lang=\"ru\" ns2:attr=\"1\"></ns1:C>", Output(document.DocumentElement.ChildNodes));
        }

        [Fact]
        public void OutputTypeMustBeAStream()
        {
            var transform = new XmlDsigSmevGovRuTransform();
            transform.LoadInput(Document());
            // Any output type other than a stream is refused with an ArgumentException.
            Assert.Throws<ArgumentException>(() => transform.GetOutput(typeof(string)));
        }
    }
}
