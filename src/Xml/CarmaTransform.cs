using System;
using System.Xml;

namespace Briraria.Carma.Cryptography.Xml
{
    /// <summary>
    /// Base of the XML transforms: the algorithm URI, the resolver of external resources, the input
    /// and output types, and the load/output contract.
    /// </summary>
    public abstract class CarmaTransform
    {
        internal XmlResolver m_xmlResolver;

        public string Algorithm { get; set; }

        public string BaseURI { get; set; }

        internal bool ResolverSet { get; private set; }

        public XmlResolver Resolver
        {
            set
            {
                m_xmlResolver = value;
                ResolverSet = true;
            }
        }

        public abstract Type[] InputTypes { get; }

        public abstract Type[] OutputTypes { get; }

        public abstract void LoadInnerXml(XmlNodeList nodeList);

        protected abstract XmlNodeList GetInnerXml(XmlNamespaceManager namespaceManager);

        public abstract void LoadInput(object obj);

        public abstract object GetOutput();

        public abstract object GetOutput(Type type);
    }
}
