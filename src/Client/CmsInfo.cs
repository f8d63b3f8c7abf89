/*
 * Holds a parsed CMS description (content type, certificates, raw source dictionary), built from a
 * string-keyed dictionary through SerializableHelper.ParseDictionary.
 */
namespace Briraria.Carma.Cryptography.Client
{
    using Briraria.Carma.Cryptography.Client.Helpers;
    using System.Collections.Generic;

    public class CmsInfo
    {
        public string ContentType { get; set; }
        public CertInfo[] Certs { get; set; }
        public Dictionary<string, object> SourceDictionary { get; set; }

        public static CmsInfo ParseDictionary(Dictionary<string, object> dictionary)
        {
            return SerializableHelper.ParseDictionary<CmsInfo>(dictionary);
        }
    }
}
