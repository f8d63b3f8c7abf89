/*
 * Round-trips CMS enveloped data between the service and .NET's EnvelopedCms. Envelopes made by
 * the service are opened by .NET with the recipient's own key. Envelopes sealed by .NET are
 * decrypted by the service through byte, stream, async and file-in-place calls. Recipient lists
 * and envelope info are read from both small and large envelopes.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briraria.Carma.Cryptography.Client;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class EnvelopeTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Sealed for the recipients only.");
        private readonly ServiceFixture service;
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public EnvelopeTests(ServiceFixture service) => this.service = service;

        /// <summary>The content of an envelope, opened by .NET with the recipient's own key.</summary>
        private static byte[] Open(byte[] envelope, X509Certificate2 recipient)
        {
            var cms = new EnvelopedCms();
            cms.Decode(envelope);
            // Works because the fixture certificates carry their private keys; .NET picks the
            // matching recipient among those given.
            cms.Decrypt(new X509Certificate2Collection(recipient));
            return cms.ContentInfo.Content;
        }

        /// <summary>An envelope made by .NET for the given recipients.</summary>
        private static byte[] Seal(byte[] data, params X509Certificate2[] recipients)
        {
            var cms = new EnvelopedCms(new ContentInfo(data));
            var to = new CmsRecipientCollection();
            foreach (var r in recipients)
                to.Add(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, r));
            cms.Encrypt(to);
            return cms.Encode();
        }

        /// <summary>
        /// Reads a result stream to its end as one array.
        /// </summary>
        private static byte[] Read(Stream s) => Client.Helpers.DataStreamHelper.ReadAllBytes(s);

        [Fact]
        public async Task DataIsEncryptedForOneOrSeveralRecipients()
        {
            // One envelope for two recipients; each must be able to open it alone with its own
            // key.
            var both = client.Encrypt(Data, service.SignerId, new[] { service.SignerId, service.SecondId });
            Assert.Equal(Data, Open(both, service.Signer));
            Assert.Equal(Data, Open(both, service.Second));

            Assert.Equal(Data, Open(Read(client.EncryptStream(new MemoryStream(Data), service.SignerId, new[] { service.SecondId })), service.Second));
            Assert.Equal(Data, Open(Read(await client.EncryptStreamAsync(new MemoryStream(Data), service.SignerId, new[] { service.SecondId })), service.Second));
            // Data goes in as a stream and the envelope comes back as a stream.
            Assert.Equal(Data, Open(Read(await client.SetParamsEnDecrypt(service.SignerId, new[] { service.SignerId }, new MemoryStream(Data), CancellationToken.None)), service.Signer));

            // An unknown recipient id stops encryption with a NeedCertException naming that id.
            Assert.Equal("0000", Assert.Throws<NeedCertException>(() => client.Encrypt(Data, service.SignerId, new[] { "0000" })).NeedCertId);
        }

        [Fact]
        public async Task EnvelopesAreDecryptedByTheRecipient()
        {
            var envelope = Seal(Data, service.Signer, service.Second);
            Assert.Equal(Data, client.Decrypt(envelope, service.SecondId));
            Assert.Equal(Data, Read(client.DecryptStream(new MemoryStream(envelope), service.SignerId)));
            Assert.Equal(Data, Read(await client.DecryptStreamAsync(new MemoryStream(envelope), service.SecondId)));

            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, envelope);
                // Decrypts the file in place, so afterwards it holds the plain content.
                client.DecryptFileSelf(file, service.SignerId);
                Assert.Equal(Data, File.ReadAllBytes(file));
            }
            finally
            {
                // The temporary file is removed even when an assertion fails.
                File.Delete(file);
            }

            // A new certificate from the same root is imported with its key, but it is not among
            // the envelope's recipients, so decryption fails although the key is present.
            var other = ServiceFixture.MakeCertificate("CN=Not A Recipient", service.Root);
            client.SetCertWithPrivateKey(ServiceFixture.Pfx(other, service.Root), ServiceFixture.Password);
            Assert.Throws<CarmaServiceException>(() => client.Decrypt(envelope, other.Thumbprint));
        }

        [Fact]
        public async Task DataOfSeveralChunksMakesOneEnvelope()
        {
            // 5 MiB plus 3 bytes, 5,242,883 in all, filled from a fixed seed so a failing run
            // repeats with the same data.
            var large = new byte[5 * 1024 * 1024 + 3];
            new Random(5).NextBytes(large);
            var envelope = client.Encrypt(large, service.SignerId, new[] { service.SignerId });
            // .NET must open the result as one envelope holding every byte.
            Assert.Equal(large, Open(envelope, service.Signer));
            Assert.Equal(large, Read(await client.DecryptStreamAsync(new MemoryStream(envelope), service.SignerId)));
        }

        [Fact]
        public async Task RecipientsAndContentTypeOfAnEnvelopeAreListed()
        {
            var envelope = Seal(Data, service.Signer, service.Second);
            // Sorted, because the service may list recipients in any order.
            var expected = new[] { service.SignerId, service.SecondId }.Order();
            Assert.Equal(expected, client.GetRecipientsList(envelope).Order());
            Assert.Equal(expected, (await client.GetRecipientsListAsync(new MemoryStream(envelope))).Order());
            Assert.Equal(expected, (await client.GetPersonasListAsync(new MemoryStream(envelope), CancellationToken.None)).Order());
            // A 5 MiB envelope checks the persona listing on large input.
            var large = Seal(new byte[5 * 1024 * 1024], service.Signer, service.Second);
            Assert.Equal(expected, (await client.GetPersonasListAsync(new MemoryStream(large), CancellationToken.None)).Order());

            var info = client.GetEncCmsInfo(envelope);
            // .NET seals plain data, so the content type is the id-data OID.
            Assert.Equal("1.2.840.113549.1.7.1", info.ContentType);
            Assert.Equal(expected, info.Certs.Select(c => c.CertId).Order());
        }
    }
}
