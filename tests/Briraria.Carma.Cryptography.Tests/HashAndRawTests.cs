/*
 * Checks the service's hashing, raw signatures and message unpacking against results computed
 * locally with .NET and BouncyCastle. Hashes are compared with local digests, and raw signatures
 * made by the service are verified with the signer's public key. Signatures made locally are
 * verified by the service, and signed or signed-then-enveloped messages are unpacked into a result
 * array.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briraria.Carma.Cryptography.Client;
using Org.BouncyCastle.Crypto.Digests;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class HashAndRawTests
    {
        /// <summary>
        /// SHA-256 OID, passed where a call takes the hash algorithm explicitly.
        /// </summary>
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Raw bytes to hash and sign.");
        private readonly ServiceFixture service;
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public HashAndRawTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void DataIsHashedByCertificateOrAlgorithm()
        {
            // Without an OID, the hash for the signer certificate is SHA-256.
            Assert.Equal(SHA256.HashData(Data), client.Hash(Data, service.SignerId));
            // An OID overrides that choice; here it selects SHA-512 over a stream.
            Assert.Equal(SHA512.HashData(Data), client.Hash(new MemoryStream(Data), service.SignerId, "2.16.840.1.101.3.4.2.3"));

            // The expected GOST R 34.11-2012 256-bit digest is computed locally with BouncyCastle.
            var gost = new Gost3411_2012_256Digest();
            var expected = new byte[gost.GetDigestSize()];
            gost.BlockUpdate(Data, 0, Data.Length);
            gost.DoFinal(expected, 0);
            // With no certificate id, the OID alone selects the algorithm.
            Assert.Equal(expected, client.Hash(Data, null, "1.2.643.7.1.1.2.2"));

            // An OID the service does not know is an error.
            Assert.Throws<CarmaServiceException>(() => client.Hash(Data, null, "1.2.3.4.5"));
        }

        [Fact]
        public void RawSignaturesAreMadeOverDataOrHash()
        {
            using var key = service.Signer.GetRSAPublicKey();
            // The default raw signature is PKCS#1 v1.5 over the SHA-256 of the data.
            var signature = client.SignRaw(Data, service.SignerId);
            Assert.True(key.VerifyData(Data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // The OID picks SHA-384 instead.
            signature = client.SignRaw(Data, service.SignerId, "2.16.840.1.101.3.4.2.2");
            Assert.True(key.VerifyData(Data, signature, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1));

            var hash = SHA256.HashData(Data);
            // SignHashRaw signs a digest computed here, so the check uses VerifyHash rather than
            // VerifyData.
            Assert.True(key.VerifyHash(hash, client.SignHashRaw(hash, service.SignerId), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            Assert.Throws<NeedCertException>(() => client.SignRaw(Data, "0000"));
        }

        [Fact]
        public async Task RawSignaturesAreVerified()
        {
            // The signature is made locally with the signer's private key for the service to
            // verify.
            using var key = service.Signer.GetRSAPrivateKey();
            var signature = key.SignData(Data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Reversed bytes have the same length but different content, so the signature must
            // fail on them.
            var tampered = Enumerable.Reverse(Data).ToArray();

            var result = client.VerifyRaw(Data, signature, service.SignerId, Sha256Oid);
            Assert.True(result.IsSignValid, result.ToTechnicalResultString());
            Assert.True(result.IsCertValid);
            Assert.False(client.VerifyRaw(tampered, signature, service.SignerId).IsSignValid);
            // The second certificate's key does not match the signature.
            Assert.False(client.VerifyRaw(Data, signature, service.SecondId).IsSignValid);

            Assert.True((await client.VerifyRawAsync(new MemoryStream(Data), signature, service.SignerId)).IsSignValid);
            Assert.False((await client.VerifyRawAsync(new MemoryStream(tampered), signature, service.SignerId)).IsSignValid);
            Assert.True((await client.RequestJsonBinStreamOutputVerifyDataAsync(service.SignerId, signature, Sha256Oid, new MemoryStream(Data), CancellationToken.None)).IsSignValid);
            // A null OID still verifies with the default algorithm and must reject the tampered
            // data.
            Assert.False((await client.RequestJsonBinStreamOutputVerifyDataAsync(service.SignerId, signature, null, new MemoryStream(tampered), CancellationToken.None)).IsSignValid);
            // 5 MiB of zeros checks verification of a large stream.
            var large = new byte[5 * 1024 * 1024];
            var largeSignature = key.SignData(large, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.True((await client.RequestJsonBinStreamOutputVerifyDataAsync(service.SignerId, largeSignature, Sha256Oid, new MemoryStream(large), CancellationToken.None)).IsSignValid);
        }

        [Fact]
        public async Task SignedAndEnvelopedMessagesAreUnpacked()
        {
            var signed = new SignedCms(new ContentInfo(Data));
            // Signed by Second and then enveloped for Signer, so the service must decrypt with the
            // signer's key and verify the second certificate's signature.
            signed.ComputeSignature(new CmsSigner(service.Second));
            var envelope = new EnvelopedCms(new ContentInfo(signed.Encode()));
            envelope.Encrypt(new CmsRecipient(service.Signer));
            var message = envelope.Encode();

            // Result slots are the input as Base64, the content, the signer certificate and the
            // verification text, in that order.
            var result = await client.ProcessRequestAsync(new MemoryStream(message));
            Assert.Equal(Convert.ToBase64String(message), result[0]);
            Assert.Equal(Data, Convert.FromBase64String(result[1]));
            Assert.Equal(service.Second.RawData, Convert.FromBase64String(result[2]));
            Assert.Contains("Signature valid: " + service.Second.Subject, result[3]);

            // A signed message without an envelope goes through ProcessDataFssAsync and yields the
            // same layout.
            result = await client.ProcessDataFssAsync(new MemoryStream(signed.Encode()));
            Assert.Equal(Data, Convert.FromBase64String(result[1]));
            Assert.StartsWith("Signature valid: " + service.Second.Subject, result[3]);

            // Plain bytes are neither signed nor enveloped, so they are rejected.
            await Assert.ThrowsAsync<CarmaServiceException>(() => client.ProcessRequestAsync(new MemoryStream(Data)));
        }

        [Fact]
        public async Task DocumentIsPostedAsAForm()
        {
            // The stream returned for the posted document must equal Data; using disposes it at
            // the end of the test.
            using var received = await client.ReciveDocumentAsync(CertInclude.OnlyEndCert, false, null, service.SignerId,
                "", CarmaClientBase.DefaultUrl + "/", new MemoryStream(Data), CancellationToken.None);
            Assert.Equal(Data, Client.Helpers.DataStreamHelper.ReadAllBytes(received));
        }
    }
}
