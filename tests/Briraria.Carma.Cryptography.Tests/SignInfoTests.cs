/*
 * Checks what the service reports about signatures it made. This covers signer and co-signer
 * details, comment and URI, sign time, hash and signature algorithms, a timestamp added
 * afterwards, CMS content type and certificates, encapsulated timestamps, and an ASN.1 dump.
 * Signatures are made through the same client, and timestamps are added by CmsInputs, which also
 * supplies the TSA certificate the assertions check against. The expected reports are checked
 * against .NET's SignedCms and SHA256 where possible. Every overload of GetSignInfo (byte array,
 * stream, async, streamed and file path) must agree on the same signature.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using Briraria.Carma.Cryptography.Client;
using Newtonsoft.Json;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class SignInfoTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("The document to describe.");
        private readonly ServiceFixture service;
        /// <summary>
        /// Each test class gets its own client, while the server and certificates behind it are
        /// shared.
        /// </summary>
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public SignInfoTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task SignInfoDescribesSignersCoSignersAndTimeStamps()
        {
            // The window starts two seconds early, so a sign time the service records at the
            // moment of signing falls inside it.
            var before = DateTime.UtcNow.AddSeconds(-2);
            // The arguments give no existing signature, attached content, a signer that is not
            // being added to an existing signature, and a comment and URI.
            var attached = client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true, false, "Signed", "urn:doc:2");
            // The second certificate countersigns signer 0, then a timestamp is added and the
            // separate token is discarded.
            attached = CmsInputs.TimeStamped(client.CoSign(attached, service.SecondId, CertInclude.FullChain, 0, true), out _);
            var info = client.GetSignInfo(attached).Single();
            Assert.Equal(service.SignerId, info.SignCert.CertId);
            Assert.Equal(("Signed", "urn:doc:2", true), (info.Comment, info.Uri, info.IsAttached));
            Assert.Equal("2.16.840.1.101.3.4.2.1", info.HashAlg.Value);
            Assert.Equal("1.2.840.113549.1.1.1", info.SignAlg.Value);
            Assert.InRange(info.SignTimeUTC.ToUniversalTime(), before, DateTime.UtcNow);
            Assert.Equal(info.SignTimeUTC.ToUniversalTime(), info.SignTime.ToUniversalTime());
            Assert.True(info.VerifyResult.IsSignValid && info.VerifyResult.IsCertValid);
            // The countersignature shows up as a co-signer of the one top-level signer, not as a
            // second entry.
            Assert.Equal(service.SecondId, info.CoSigners.Single().SignCert.CertId);

            var stamp = Assert.IsType<CarmaCMSTimeStampExtension>(info.Extensions.Single());
            var cms = new SignedCms();
            cms.Decode(attached);
            // The timestamp covers the SHA-256 digest of the first signer's signature value, as a
            // signature timestamp does, not the signed data.
            Assert.Equal(SHA256.HashData(cms.SignerInfos[0].GetSignature()), stamp.HashValue);
            Assert.Equal("2.16.840.1.101.3.4.2.1", stamp.HashAlg);
            Assert.Contains("Carma Test TSA", stamp.TSAName);
            Assert.Equal("1267", stamp.Serial);
            // One more second of slack is allowed, so the TSA time may come slightly before the
            // window start.
            Assert.InRange(stamp.UTCTime, before.AddSeconds(-1), DateTime.UtcNow);

            var detached = client.Sign(Data, service.SecondId);
            Assert.Equal(service.SecondId, client.GetSignInfo(Data, detached).Single().SignCert.CertId);
            // The stream overload with a detached signature must report IsAttached as false.
            Assert.False(client.GetSignInfo(new MemoryStream(Data), detached).Single().IsAttached);
            Assert.Equal(info.SignId, (await client.GetSignInfoAsync(attached)).Single().SignId);
            Assert.Equal(service.SecondId, (await client.GetSignInfoAsync(new MemoryStream(Data), detached)).Single().SignCert.CertId);
            // A default token means the call is never cancelled.
            Assert.Equal(service.SecondId, (await client.StreamSignInfoAsync(new MemoryStream(Data), detached, default)).Single().SignCert.CertId);

            var dataFile = Path.GetTempFileName();
            var signatureFile = Path.GetTempFileName();
            File.WriteAllBytes(dataFile, Data);
            File.WriteAllBytes(signatureFile, detached);
            Assert.Equal(service.SecondId, client.GetSignInfo(dataFile, signatureFile).Single().SignCert.CertId);
            File.WriteAllBytes(signatureFile, attached);
            // The content is inside an attached signature, so the test expects the signature file
            // to be accepted in either argument slot when the other one is null.
            Assert.Equal(info.SignId, client.GetSignInfo(null, signatureFile).Single().SignId);
            Assert.Equal(info.SignId, client.GetSignInfo(signatureFile, null).Single().SignId);
            File.Delete(dataFile);
            File.Delete(signatureFile);
        }

        [Fact]
        public void CmsInfoListsContentTypeAndCertificates()
        {
            var info = client.GetSignCmsInfo(client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true));
            Assert.Equal("1.2.840.113549.1.7.1", info.ContentType);
            // FullChain carries the signer and the root, and both lists are sorted because the
            // order of certificates in the CMS is not fixed.
            Assert.Equal(new[] { service.SignerId, service.RootId }.OrderBy(i => i), info.Certs.Select(c => c.CertId).OrderBy(i => i));
            // Plain data that is not a CMS is rejected with an exception.
            Assert.Throws<CarmaServiceException>(() => client.GetSignCmsInfo(Data));
        }

        [Fact]
        public void EncapsulatedTimeStampIsChecked()
        {
            // The separate token is kept so it can be checked on its own below.
            var stamped = CmsInputs.TimeStamped(client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true), out var token);
            var info = client.ChechEncapsulatesTimeStamp(stamped);
            Assert.Equal("1267", info.Serial);
            Assert.Equal("1.2.3.4.1", info.Policy);
            // The signing certificate reported must be the TSA's, not the document signer's.
            Assert.Equal(CmsInputs.Tsa.Thumbprint, info.SignCert.CertId);
            Assert.InRange(info.TimeUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // The bare token and the one embedded in the signature must report the same hash.
            Assert.Equal(info.HashValue, client.ChechEncapsulatesTimeStamp(token).HashValue);

            // A signature with no timestamp makes this check throw instead of returning an empty
            // result.
            Assert.Throws<CarmaServiceException>(() => client.ChechEncapsulatesTimeStamp(client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true)));
        }

        [Fact]
        public void Asn1StructureIsListed()
        {
            var signature = client.Sign(Data, service.SignerId);
            // The structure comes back as UTF-16 JSON, an array of items that starts with the
            // outermost element.
            var items = JsonConvert.DeserializeObject<Asn1ItemData[]>(Encoding.Unicode.GetString(client.GetAsn1Structure(signature)));
            Assert.Equal(UniversalTags.Sequence, items[0].TagNumber);
            Assert.Equal(TagConstructed.Constructed, items[0].TagConstructedFlag);
            // The outer item's encoded data must be the whole signature.
            Assert.Equal(signature, items[0].EncodedData);
            Assert.Equal(UniversalTags.Oid, items[1].TagNumber);
            Assert.Contains(items, i => i.TagClass == TagClasses.ContextSpecific);
            // Malformed DER must produce a service exception, not a partial listing.
            Assert.Throws<CarmaServiceException>(() => client.GetAsn1Structure(new byte[] { 0x30, 0x05, 0x01 }));
        }
    }
}
