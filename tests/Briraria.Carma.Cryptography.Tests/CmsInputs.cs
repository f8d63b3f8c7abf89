/*
 * Builds the CMS inputs that the tests feed to the service but cannot produce with .NET alone.
 * BouncyCastle issues an attribute certificate and an RFC 3161 time-stamp token, while .NET keys
 * and certificates supply the signing material. The static TSA certificate is made once and serves
 * as the token signer and as the only certificate embedded in the token. Certificates pass between
 * the two libraries through Bc, which reparses their DER bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace Briraria.Carma.Cryptography.Tests
{
    /// <summary>Test inputs that .NET cannot make: an attribute certificate and an RFC 3161 time-stamp token.</summary>
    internal static class CmsInputs
    {
        /// <summary>
        /// Unsigned-attribute type under which TimeStamped attaches the token to the signer.
        /// </summary>
        public const string TimeStampOid = "1.2.840.113549.1.9.16.2.14";

        /// <summary>A self-signed TSA certificate (critical timeStamping EKU) with its key.</summary>
        public static readonly X509Certificate2 Tsa = MakeTsa();

        private static X509Certificate2 MakeTsa()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Carma Test TSA, O=Security Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        public const string RoleOid = "2.5.4.72";

        /// <summary>An attribute certificate for <paramref name="holder"/> signed with the key of <paramref name="issuer"/>.</summary>
        public static byte[] AttributeCertificate(X509Certificate2 holder, X509Certificate2 issuer, DateTime? notAfter = null)
        {
            // NotBefore is set two years before this value, so a notAfter of yesterday gives a
            // certificate that was valid for two years and has just expired.
            var until = notAfter ?? DateTime.UtcNow.AddYears(1);
            var generator = new X509V2AttributeCertificateGenerator();
            generator.SetHolder(new AttributeCertificateHolder(Bc(holder)));
            generator.SetIssuer(new AttributeCertificateIssuer(Bc(issuer).SubjectDN));
            // The current tick count becomes the serial, so certificates made at different moments
            // get different serials.
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetNotBefore(until.AddYears(-2));
            generator.SetNotAfter(until);
            generator.AddAttribute(new X509Attribute(RoleOid, new DerSequence(new DerUtf8String("signer"))));
            // The issuer's .NET private key is converted to a BouncyCastle key so the generator
            // can sign with it.
            var key = DotNetUtilities.GetRsaKeyPair(issuer.GetRSAPrivateKey()).Private;
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key)).GetEncoded();
        }

        /// <summary>The signature with a time-stamp token over the signature value of its first signer.</summary>
        public static byte[] TimeStamped(byte[] signature, out byte[] token)
        {
            var cms = new SignedCms();
            cms.Decode(signature);
            var signer = cms.SignerInfos[0];
            // The request hashes the first signer's signature value with SHA-256 and asks for the
            // TSA certificate in the reply; its encoding is what the BouncyCastle generator
            // answers.
            var request = Rfc3161TimestampRequest.CreateFromSignerInfo(signer, HashAlgorithmName.SHA256, requestSignerCertificates: true);
            // The two string arguments after the certificate are the SHA-256 digest OID and the
            // TSA policy OID written into the token.
            var generator = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(Tsa.GetRSAPrivateKey()).Private, Bc(Tsa), "2.16.840.1.101.3.4.2.1", "1.2.3.4.1");
            generator.SetCertificates(CollectionUtilities.CreateStore(new[] { Bc(Tsa) }));
            generator.SetTsa(new GeneralName(Bc(Tsa).SubjectDN));
            // Serial 4711 appears as "1267" in the container test, which is its hexadecimal form.
            token = generator.Generate(new TimeStampRequest(request.Encode()), BigInteger.ValueOf(4711), DateTime.UtcNow).GetEncoded();
            // The token is added to the signer taken from the decoded message, so the following
            // Encode returns the original signature with the time stamp included.
            signer.AddUnsignedAttribute(new AsnEncodedData(TimeStampOid, token));
            return cms.Encode();
        }

        private static BcCertificate Bc(X509Certificate2 cert) => new X509CertificateParser().ReadCertificate(cert.RawData);
    }
}
