using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography.Client;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class CrlAndAttrCertTests
    {
        private const string RoleOid = "2.5.4.72";
        private readonly ServiceFixture service;
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public CrlAndAttrCertTests(ServiceFixture service) => this.service = service;

        private byte[] Crl(X509Certificate2 issuer, byte[] revokedSerial)
        {
            var builder = new CertificateRevocationListBuilder();
            builder.AddEntry(revokedSerial, DateTimeOffset.UtcNow.AddHours(-1));
            return builder.Build(issuer, 7, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>An attribute certificate with one role attribute, issued by Root's name and signed by its key.</summary>
        private byte[] AttrCert(X509Certificate2 holder, DateTime notAfter)
        {
            var parser = new X509CertificateParser();
            var generator = new X509V2AttributeCertificateGenerator();
            generator.SetHolder(new AttributeCertificateHolder(parser.ReadCertificate(holder.RawData)));
            generator.SetIssuer(new AttributeCertificateIssuer(parser.ReadCertificate(service.Root.RawData).SubjectDN));
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetNotBefore(notAfter.AddDays(-30));
            generator.SetNotAfter(notAfter);
            generator.AddAttribute(new X509Attribute(RoleOid, new DerUtf8String("Approver")));
            var key = DotNetUtilities.GetRsaKeyPair(service.Root.GetRSAPrivateKey()).Private;
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key)).GetEncoded();
        }

        [Fact]
        public void CrlIsParsed()
        {
            var crl = Crl(service.Root, new byte[] { 0x0A, 0xBC, 0xDE });
            var info = client.ParseCrl(crl);
            Assert.Equal("Carma Test Root", info.m_Issuer);
            Assert.Equal(service.Root.IssuerName.Name, info.m_X500NameIssuer);
            Assert.Equal(7, info.m_Number);
            Assert.Equal(new[] { "0ABCDE" }, info.m_RevokedCertsId);
            Assert.Equal(crl, info.m_RawData);
            Assert.Equal(service.Root.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier, info.m_AuthorityKeyId);
            Assert.Equal(DateTime.UtcNow.AddDays(7), info.m_ValidToUTC.ToUniversalTime(), TimeSpan.FromMinutes(1));
            Assert.Contains(info.Extensions, e => e.OidValue == "2.5.29.20");
            Assert.Throws<CarmaServiceException>(() => client.ParseCrl(service.Root.RawData));
        }

        [Fact]
        public void IssuerSignaturesOfCertificatesAndCrlsAreChecked()
        {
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
            var ac = AttrCert(service.Signer, DateTime.UtcNow.AddDays(30));
            var info = client.ParseAttrCert(ac);
            Assert.Equal(ac, info.RawData);
            Assert.Equal("Carma Test Root", info.Issuer);
            Assert.Equal(service.RootId, info.IssuerUniqueId);
            Assert.Equal(X509ChainStatusFlags.NoError, info.Validity);
            Assert.False(info.Expired);
            Assert.Equal("1.2.840.113549.1.1.11", info.SignatureAlg.Value);
            var bcSigner = new X509CertificateParser().ReadCertificate(service.Signer.RawData);
            Assert.Equal(bcSigner.SerialNumber, new Org.BouncyCastle.Math.BigInteger(info.HolderSerial, 16));
            var role = Assert.Single(info.Attributes);
            Assert.Equal(RoleOid, role.OidValue);
            Assert.Contains("Approver", role.FormattedData);
            Assert.Equal("Carma Test Root", info.IssuerTags["CN"]);

            Assert.Equal(info.Id, (await client.ParseAttrCertAsync(ac)).Id);
            Assert.Equal(info.Id, (await client.SetAttrCert(ac, CancellationToken.None)).Id);
            Assert.Equal(ac, client.GetCertAttrInfo(info.Id).RawData);
            Assert.Equal(info.HolderSerial, client.GetCertAttrInfo(service.SignerId).HolderSerial);
            Assert.Equal(info.Id, (await client.GetAttrCertInfoStreamAsync(ac, CancellationToken.None)).Id);
        }

        [Fact]
        public void ExpiredOrUnknownAttributeCertificatesAreReported()
        {
            var info = client.ParseAttrCert(AttrCert(service.Second, DateTime.UtcNow.AddDays(-1)));
            Assert.True(info.Expired);
            Assert.True(info.Validity.HasFlag(X509ChainStatusFlags.NotTimeValid));

            Assert.Equal("0000", Assert.Throws<NeedCertException>(() => client.GetCertAttrInfo("0000")).NeedCertId);
            Assert.Throws<CarmaServiceException>(() => client.ParseAttrCert(service.Signer.RawData));
        }
    }
}
