// The replacement of the Carma service for Security: certificates as the CertInfo JSON the client parses.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace CarmaService
{
    public static class CertJson
    {
        private static readonly string[] ShaHashAlgs = { "1.3.14.3.2.26", "2.16.840.1.101.3.4.2.1", "2.16.840.1.101.3.4.2.2", "2.16.840.1.101.3.4.2.3" };

        /// <summary>The CertInfo object; IssuerCert is the issuer's CertInfo when the stores hold it.</summary>
        public static JObject CertInfo(X509Certificate2 cert, CertStores stores) => CertInfo(cert, stores, 0);

        private static JObject CertInfo(X509Certificate2 cert, CertStores stores, int depth)
        {
            var flags = stores?.Validity(cert) ?? X509ChainStatusFlags.NoError;
            var key = cert.PublicKey;
            var info = new JObject
            {
                ["Version"] = cert.Version,
                ["CertId"] = CertStores.IdOf(cert),
                ["HasPrivateKey"] = cert.HasPrivateKey,
                ["ValidityNumber"] = (int)flags,
                ["Validity"] = flags == X509ChainStatusFlags.NoError ? "Valid" : "Invalid: " + flags,
                ["Serial"] = cert.SerialNumber,
                ["SignatureAlg"] = cert.SignatureAlgorithm.Value,
                ["PublicKeyAlg"] = key.Oid.Value,
                ["PublicKey"] = Convert.ToHexString(key.EncodedKeyValue.RawData),
                ["PublicKeyParams"] = Convert.ToHexString(key.EncodedParameters?.RawData ?? Array.Empty<byte>()),
                ["PublicKeyHashAlgs"] = string.Join("\r\n", HashAlgs(key.Oid.Value).Select(o => $"{o} ({new Oid(o).FriendlyName})")),
                ["Issuer"] = cert.GetNameInfo(X509NameType.SimpleName, true),
                ["Description"] = cert.GetNameInfo(X509NameType.SimpleName, false),
                ["X500Description"] = cert.SubjectName.Name,
                ["X500NameIssuer"] = cert.IssuerName.Name,
                ["ValidFrom"] = cert.NotBefore.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["ValidFromUTC"] = cert.NotBefore.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["ValidTo"] = cert.NotAfter.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["ValidToUTC"] = cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["RawData"] = Convert.ToBase64String(cert.RawData),
                ["Extensions"] = Extensions(cert.Extensions),
                ["SubjectTags"] = Tags(cert.SubjectName),
                ["IssuerTags"] = Tags(cert.IssuerName),
            };
            var issuer = depth < 8 ? stores?.IssuerOf(cert) : null;
            if (issuer != null)
                info["IssuerCert"] = CertInfo(issuer, stores, depth + 1);
            return info;
        }

        public static JArray Extensions(X509ExtensionCollection exts) =>
            new JArray(exts.Cast<X509Extension>().Select(e => new JObject
            {
                ["OidValue"] = e.Oid?.Value,
                ["OidFriendlyName"] = e.Oid?.FriendlyName ?? "",
                ["RawData"] = Convert.ToBase64String(e.RawData),
                ["FormattedData"] = e.Format(false),
            }));

        /// <summary>"key=value" lines joined by \r\n, one key per attribute type (repeated values joined by ", ").</summary>
        public static string Tags(X500DistinguishedName name) =>
            string.Join("\r\n", name.EnumerateRelativeDistinguishedNames(reversed: false)
                .Where(r => !r.HasMultipleElements)
                .GroupBy(r => r.GetSingleElementType().FriendlyName ?? r.GetSingleElementType().Value)
                .Select(g => g.Key + "=" + string.Join(", ", g.Select(r => r.GetSingleElementValue()))));

        private static IEnumerable<string> HashAlgs(string keyAlg) => keyAlg switch
        {
            "1.2.840.113549.1.1.1" or "1.2.840.10045.2.1" or "1.2.840.10040.4.1" => ShaHashAlgs,
            _ => Array.Empty<string>(),
        };
    }
}
