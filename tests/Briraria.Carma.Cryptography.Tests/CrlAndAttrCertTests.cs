/*
 * Checks how the service handles CRLs and attribute certificates. CRLs are built with .NET's
 * CertificateRevocationListBuilder and signed by the fixture root, and attribute certificates come
 * from CmsInputs. The tests compare each parsed field with the value put in, check issuer
 * signatures against the right and a wrong issuer, and follow an attribute certificate through
 * parsing, storing and lookup.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography.Client;
using Org.BouncyCastle.X509;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class CrlAndAttrCertTests
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// Each test instance gets its own client from the fixture.
        /// </summary>
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public CrlAndAttrCertTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Signs a CRL with the issuer's private key, with CRL number 7, one entry revoked an hour
        /// ago and the next update seven days ahead.
        /// </summary>
        private byte[] Crl(X509Certificate2 issuer, byte[] revokedSerial)
        {
            var builder = new CertificateRevocationListBuilder();
            builder.AddEntry(revokedSerial, DateTimeOffset.UtcNow.AddHours(-1));
            return builder.Build(issuer, 7, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void CrlIsParsed()
        {
            var crl = Crl(service.Root, new byte[] { 0x0A, 0xBC, 0xDE });
            var info = client.ParseCrl(crl);
            Assert.Equal("Carma Test Root", info.m_Issuer);
            // The root is self-signed, so its issuer name equals the CRL issuer.
            Assert.Equal(service.Root.IssuerName.Name, info.m_X500NameIssuer);
            Assert.Equal(7, info.m_Number);
            // Serial bytes 0x0A 0xBC 0xDE come back as the uppercase hex string "0ABCDE".
            Assert.Equal(new[] { "0ABCDE" }, info.m_RevokedCertsId);
            Assert.Equal(crl, info.m_RawData);
            // The builder takes the authority key id from the issuer's subject key identifier, so
            // the two must match.
            Assert.Equal(service.Root.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier, info.m_AuthorityKeyId);
            // Compared with a one-minute tolerance because the CRL was built moments earlier.
            Assert.Equal(DateTime.UtcNow.AddDays(7), info.m_ValidToUTC.ToUniversalTime(), TimeSpan.FromMinutes(1));
            Assert.Contains(info.Extensions, e => e.OidValue == "2.5.29.20");
            // A certificate is not a CRL, so parsing it fails.
            Assert.Throws<CarmaServiceException>(() => client.ParseCrl(service.Root.RawData));
        }

        [Fact]
        public void IssuerSignaturesOfCertificatesAndCrlsAreChecked()
        {
            // The signer was issued by the root; the second certificate is not its issuer, so its
            // key must not verify.
            Assert.True(client.VerifyCertificateSignature(service.Signer.RawData, service.RootId).IsSignValid);
            Assert.False(client.VerifyCertificateSignature(service.Signer.RawData, service.SecondId).IsSignValid);

            var crl = Crl(service.Root, new byte[] { 0x01 });
            Assert.True(client.VerifyCRLSignature(crl, service.RootId).IsSignValid);
            var wrong = client.VerifyCRLSignature(crl, service.SecondId);
            Assert.False(wrong.IsSignValid);
            Assert.NotEmpty(wrong.SignatureVerifyResultString);
        }

        [Fact]
        public async Task AttributeCertificatesAreParsedAndFound()
        {
            // The root signs an attribute certificate for the signer that holds one role attribute
            // with the value "signer".
            var ac = CmsInputs.AttributeCertificate(service.Signer, service.Root);
            var info = client.ParseAttrCert(ac);
            Assert.Equal(ac, info.RawData);
            Assert.Equal("Carma Test Root", info.Issuer);
            // The issuer is resolved to the root certificate's id in the service.
            Assert.Equal(service.RootId, info.IssuerUniqueId);
            Assert.Equal(X509ChainStatusFlags.NoError, info.Validity);
            Assert.False(info.Expired);
            Assert.Equal("1.2.840.113549.1.1.11", info.SignatureAlg.Value);
            var bcSigner = new X509CertificateParser().ReadCertificate(service.Signer.RawData);
            // HolderSerial is a hex string; parsed in base 16 it must equal the BouncyCastle
            // serial of the holder.
            Assert.Equal(bcSigner.SerialNumber, new Org.BouncyCastle.Math.BigInteger(info.HolderSerial, 16));
            var role = Assert.Single(info.Attributes);
            Assert.Equal(CmsInputs.RoleOid, role.OidValue);
            Assert.Contains("signer", role.FormattedData);
            Assert.Equal("Carma Test Root", info.IssuerTags["CN"]);

            Assert.Equal(info.Id, (await client.ParseAttrCertAsync(ac)).Id);
            // After SetAttrCert the certificate can be fetched both by its own id and by the
            // holder's certificate id.
            Assert.Equal(info.Id, (await client.SetAttrCert(ac, CancellationToken.None)).Id);
            Assert.Equal(ac, client.GetCertAttrInfo(info.Id).RawData);
            Assert.Equal(info.HolderSerial, client.GetCertAttrInfo(service.SignerId).HolderSerial);
            Assert.Equal(info.Id, (await client.GetAttrCertInfoStreamAsync(ac, CancellationToken.None)).Id);
        }

        [Fact]
        public void ExpiredOrUnknownAttributeCertificatesAreReported()
        {
            // With notAfter set to yesterday, validity ran from two years and a day ago until
            // yesterday, so the certificate is expired and the flags include NotTimeValid.
            var info = client.ParseAttrCert(CmsInputs.AttributeCertificate(service.Second, service.Root, DateTime.UtcNow.AddDays(-1)));
            Assert.True(info.Expired);
            Assert.True(info.Validity.HasFlag(X509ChainStatusFlags.NotTimeValid));

            Assert.Equal("0000", Assert.Throws<NeedCertException>(() => client.GetCertAttrInfo("0000")).NeedCertId);
            // A plain X.509 certificate is rejected as an attribute certificate.
            Assert.Throws<CarmaServiceException>(() => client.ParseAttrCert(service.Signer.RawData));
        }
    }
}
