/*
 * Exercises the CMS signature container and the crypto service provider against the shared
 * service. Containers are built attached or detached, signed with two fixture certificates,
 * counter-signed, checked by SignTests.Checked and reloaded. A time-stamped signature from
 * CmsInputs and a context with a signature image show how unsigned extensions are read and
 * written. The provider test signs raw data by certificate object or by id and counts the
 * OnDataSigned events.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briraria.Carma.Cryptography.PKI;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class ContainerTests
    {
        /// <summary>
        /// Content every container in this class signs; detached containers need it again to be
        /// checked and loaded.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("The contract.");
        private readonly ServiceFixture service;
        private readonly CarmaX509Certificate signer;
        private readonly CarmaX509Certificate second;

        public ContainerTests(ServiceFixture service)
        {
            this.service = service;
            // Both certificates are looked up in the current user's My store by the ids the
            // fixture registered.
            var my = new CarmaX509Store(CarmaStoreLocation.CurrentUser, "My");
            signer = new CarmaX509Certificate(service.SignerId, my, null);
            second = new CarmaX509Certificate(service.SecondId, my, null);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignaturesAndCoSignaturesAreAddedAndLoaded(bool attached)
        {
            // The theory runs twice: attached keeps Data inside SignatureData, detached leaves it
            // out.
            var container = CarmaCMSSignatureContainer.CreateNew(Data, attached);
            var first = container.AddSignature("First", "urn:c:1", signer);
            Assert.Equal(("First", "urn:c:1", service.SignerId), (first.Comment, first.URI, first.Certificate.CertID));
            Assert.True(first.IsValid && first.IsCertValid);
            var added = container.AddSignature("Second", null, second);
            Assert.Equal(service.SecondId, added.Certificate.CertID);
            Assert.Equal(new[] { first, added }, container.Signatures);

            // The co-signature hangs under the second signature only; the first must keep an empty
            // list.
            var co = added.AddCoSignature("Counter", "urn:c:2", signer);
            Assert.Equal(new[] { co }, added.CoSignatures);
            Assert.Equal(("Counter", "urn:c:2"), (co.Comment, co.URI));
            Assert.True(co.IsCoSignature && co.IsValid);
            Assert.Same(added, co.ParentSignature);
            Assert.Equal(service.SignerId, co.Certificate.CertID);
            Assert.Empty(first.CoSignatures);
            // A detached signature can only be checked with the content passed separately, hence
            // null for the attached case.
            SignTests.Checked(container.SignatureData, attached ? null : Data);

            var loaded = new CarmaCMSSignatureContainer();
            // Loading a detached container needs the content as second argument, while an attached
            // one carries it.
            if (attached)
                loaded.Load(container.SignatureData);
            else
                loaded.Load(container.SignatureData, Data);
            Assert.Equal(attached, loaded.IsAttached);
            Assert.Equal(Data, loaded.SignedData);
            // Signatures are compared by sorted ids, so the order in which they are read back does
            // not matter.
            Assert.Equal(container.Signatures.Select(s => s.Id).Order(), loaded.Signatures.Select(s => s.Id).Order());
            // The co-signature must be found nested under the reloaded second signature, not as a
            // top-level entry.
            Assert.Equal(co.Id, loaded.Signatures.Single(s => s.Id == added.Id).CoSignatures.Single().Id);
        }

        [Fact]
        public void TimeStampExtensionIsLoaded()
        {
            var container = CarmaCMSSignatureContainer.CreateNew(Data, true);
            container.AddSignature(null, null, signer);
            var loaded = new CarmaCMSSignatureContainer();
            // The time stamp is added as an unsigned attribute outside the container's API, so
            // Load has to discover it on its own.
            loaded.Load(CmsInputs.TimeStamped(container.SignatureData, out _));
            var stamp = Assert.IsType<CarmaCMSTimeStampExtension>(loaded.Signatures.Single().Extensions.Single());
            Assert.Equal(CarmaCMSSignatureExtension.TimeStampExtensionOID, stamp.OID);
            // The token was issued with serial 4711, which the extension reports in hexadecimal as
            // "1267".
            Assert.Equal("1267", stamp.Serial);
            Assert.Contains("Carma Test TSA", stamp.TSAName);
            // 32 bytes is a SHA-256 digest, the algorithm CmsInputs uses for the time-stamp
            // request.
            Assert.Equal(32, stamp.HashValue.Length);
        }

        [Fact]
        public void SignatureImageOfTheContextIsAGraphSignExtension()
        {
            var image = Path.GetTempFileName();
            // Only the bytes matter; the extension must hold exactly these as Base64.
            File.WriteAllBytes(image, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            var context = new CarmaCryptoServiceContext { GraphSignExtensionInitialImageFile = image };
            context.Init();
            var container = CarmaCMSSignatureContainer.CreateNew(Data, true, context);
            // With the context passed to both container and certificate, the signature carries a
            // single graph-sign extension holding the image.
            var signature = container.AddSignature(null, null, new CarmaX509Certificate(service.SignerId, null, context));
            var graph = Assert.IsType<CarmaCMSGraphSignExtension>(signature.Extensions.Single());
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(image)), graph.Data);
            Assert.Same(context, signature.Certificate.CarmaContext);
            // A co-signature made with a certificate of the same context keeps that context too.
            Assert.Same(context, signature.AddCoSignature(null, null, new CarmaX509Certificate(service.SecondId, null, context)).Certificate.CarmaContext);
            File.Delete(image);
        }

        [Fact]
        public void ProviderSignsDataInTheCertificatesStore()
        {
            var provider = new CarmaCryptoServiceProvider();
            var signed = new List<byte[]>();
            // The handler records each signature the provider produces, so the count below equals
            // the number of SignData calls made before it.
            provider.OnDataSigned += (signature, data) => signed.Add(signature);
            var key = service.Signer.GetRSAPublicKey();

            var value = provider.SignData(Data, signer);
            // Signing with a certificate from the My store leaves the default context's client
            // pointed at that store.
            Assert.Equal("My", CarmaCryptoServiceContext.DefaultInstance.CarmaClient.CurrentCertStore.Name);
            Assert.True(key.VerifyData(Data, value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.True(key.VerifyData(Data, provider.SignData(new MemoryStream(Data), signer), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.True(key.VerifyData(Data, provider.SignData(Data, service.SignerId), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.True(key.VerifyData(Data, provider.SignData(new MemoryStream(Data), service.SignerId), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // Four SignData calls, by certificate and by id, over bytes and over a stream; the
            // first event carries the same bytes that SignData returned.
            Assert.Equal(4, signed.Count);
            Assert.Equal(value, signed[0]);
            // SHA-512 is chosen by OID; the result must verify with SHA-512 in .NET and through
            // the provider's own VerifyData.
            var sha512 = new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.OID, "2.16.840.1.101.3.4.2.3");
            var value512 = provider.SignData(Data, signer, sha512);
            Assert.True(key.VerifyData(Data, value512, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
            Assert.True(provider.VerifyData(Data, value512, signer, out var error, sha512), error);
        }
    }
}
