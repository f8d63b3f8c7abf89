/*
 * Runs the wrapper classes (context, provider, hash algorithm and cipher) against the server and
 * certificates that the shared fixture starts and registers. Each digest and signature the service
 * produces is checked against .NET's own SHA256, SHA512 and RSA code, so both sides must agree
 * byte for byte. One test starts a second server on another port and pipe to show that requests
 * follow the context they are given. Certificates are passed to the service mostly as thumbprints,
 * and their private keys stay inside the service.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briraria.Carma.Cryptography.Client;
using Briraria.Carma.Cryptography.PKI;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    /// <summary>
    /// Joining this collection shares one fixture instance with the other service test classes, and
    /// xUnit does not run tests in the same collection in parallel.
    /// </summary>
    [Collection("service")]
    public class RootClassTests
    {
        /// <summary>
        /// Selects the algorithm by OID, and the tests expect its output to equal SHA256.HashData.
        /// </summary>
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Handled through the root classes.");
        private readonly ServiceFixture service;

        public RootClassTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void ContextSettingsMakeTheClientsInitString()
        {
            // The test only reads this context's settings back and never sends a request through
            // it.
            var context = new CarmaCryptoServiceContext("http://127.0.0.1:9/carma", "carma.log", CarmaCryptoServiceLogMode.FULL, "http://127.0.0.1:9/tsp");
            Assert.Equal("http://127.0.0.1:9/carma", context.CarmaClient.UrlAddress);
            var init = context.CarmaClient.InitString;
            Assert.Contains("SERVER=\"http://127.0.0.1:9/carma\"", init);
            Assert.Contains("LOGMODE=\"FULL\"", init);
            Assert.Contains("TSP_URL=\"http://127.0.0.1:9/tsp\"", init);
            // Only the presence of the key is checked, because the test does not set its value.
            Assert.Contains("CLIENT_ID=", init);

            // Two reads of DefaultInstance are expected to give the same object.
            Assert.Same(CarmaCryptoServiceContext.DefaultInstance, CarmaCryptoServiceContext.DefaultInstance);
            Assert.Equal(CarmaClientBase.DefaultUrl, CarmaCryptoServiceContext.DefaultInstance.CarmaClient.UrlAddress);
            // This ping succeeds only because the fixture started its server on the client's
            // default address.
            Assert.True(CarmaCryptoServiceContext.DefaultInstance.CarmaClient.PingService(false, out var error), error);
        }

        [Fact]
        public void ProviderHashesSignsHashesAndVerifies()
        {
            var provider = new CarmaCryptoServiceProvider(new CarmaCryptoServiceContext());
            byte[] hashed = null;
            // Assert.Same below requires the event to receive the very array that HashData
            // returns.
            provider.OnDataHashed += h => hashed = h;
            var hash = provider.HashData(new MemoryStream(Data), CarmaHashAlgNameIdentifierType.OID, Sha256Oid);
            Assert.Equal(SHA256.HashData(Data), hash);
            Assert.Same(hash, hashed);

            // Only the thumbprint is given, so the service signs with the private key it holds for
            // that certificate.
            var signer = new CarmaX509Certificate(service.SignerId);
            var signature = provider.SignHash(hash, signer);
            // This independent check with PKCS#1 v1.5 padding shows that SignHash returns a raw
            // RSA signature over the given SHA-256 digest.
            using (var key = service.Signer.GetRSAPublicKey())
                Assert.True(key.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            Assert.True(provider.VerifyData(Data, signature, signer, out var error), error);
            // This certificate is never registered with the service, so verification works only
            // because its DER bytes are passed as Base64 in place of an id.
            var unknown = ServiceFixture.MakeCertificate("CN=Not Yet Known", service.Root);
            using (var key = unknown.GetRSAPrivateKey())
                Assert.True(provider.VerifyData(Data, key.SignData(Data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                    Convert.ToBase64String(unknown.RawData), out error), error);
            // This call uses the stream overload with the hash algorithm named explicitly, and on
            // success the error text is expected to be empty.
            Assert.True(provider.VerifyData(new MemoryStream(Data), signature, signer, out error, new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.Name, "SHA256")), error);
            Assert.Empty(error);

            // This overload takes the signature as Base64, and a mismatch returns false with a
            // message rather than throwing.
            Assert.False(provider.VerifyData(Encoding.UTF8.GetBytes("Other data."), Convert.ToBase64String(signature), signer, out error));
            Assert.Contains("Invalid", error);
            // An unknown certificate id is also reported through the error text, not by an
            // exception.
            Assert.False(provider.VerifyData(Data, signature, new CarmaX509Certificate("0000"), out error));
            Assert.NotEmpty(error);

            // The second server is disposed when the using block ends, so otherContext can only be
            // used inside it.
            using (var other = new CarmaService.CarmaServer(8081, "carmaother"))
            {
                other.Start();
                var otherContext = new CarmaCryptoServiceContext("http://127.0.0.1:8081", "", CarmaCryptoServiceLogMode.NO, "");
                var elsewhere = new CarmaCryptoServiceProvider(otherContext);
                var fresh = ServiceFixture.MakeCertificate("CN=Known Elsewhere", service.Root);
                using (var key = fresh.GetRSAPrivateKey())
                    Assert.True(elsewhere.VerifyData(Data, key.SignData(Data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                        Convert.ToBase64String(fresh.RawData), out error), error);
                // The test expects the algorithm chosen from this certificate, looked up through
                // otherContext, to give the same digest as the SHA-256 hash above.
                Assert.Equal(hash, elsewhere.HashData(Data, CarmaHashAlgNameIdentifierType.Certificate,
                    new CarmaX509Certificate(fresh.Thumbprint, null, otherContext)));
            }
        }

        [Fact]
        public void HashAlgorithmHashesThroughTheService()
        {
            var expected = SHA256.HashData(Data);
            // The algorithm is selected here by its URI identifier form.
            Assert.Equal(expected, new CarmaHashAlgorithm("http://www.w3.org/2001/04/xmlenc#sha256").ComputeHash(Data));
            Assert.Equal(expected, new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.Name, "SHA256").ComputeHash(Data));
            Assert.Equal(SHA512.HashData(Data), new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.OID, "2.16.840.1.101.3.4.2.3").ComputeHash(Data));
            var byCert = new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.Certificate, new CarmaX509Certificate(service.SignerId));
            Assert.Equal(expected, byCert.ComputeHash(Data));
            // A second call on the same instance must give the same digest, so the instance can be
            // reused.
            Assert.Equal(expected, byCert.ComputeHash(Data));

            var blocks = new CarmaHashAlgorithm(CarmaHashAlgNameIdentifierType.OID, Sha256Oid);
            // Passing false marks a chunk as not final, so nothing is returned yet while the state
            // carries over. Here the 33 data bytes arrive as chunks of 10, 10 and 13.
            Assert.Empty(blocks.ComputeHashBlockStream(new MemoryStream(Data, 0, 10), false));
            Assert.Empty(blocks.ComputeHashBlockStream(new MemoryStream(Data, 10, 10), false));
            // The default final flag closes the digest over all three chunks, which must equal the
            // one-shot hash.
            Assert.Equal(expected, blocks.ComputeHashBlockStream(new MemoryStream(Data, 20, Data.Length - 20)));
        }

        [Fact]
        public void CipherEncryptsAndDecrypts()
        {
            var cipher = new CarmaCipher(new CarmaCryptoServiceContext());
            // The envelope is made by the signer for the second certificate as its only recipient.
            var envelope = cipher.EncryptData(Data, service.SignerId, service.SecondId);
            Assert.Equal(Data, cipher.DecryptData(envelope, service.SecondId));
            // The sender is not a recipient, so decrypting with its certificate must fail.
            Assert.Throws<CarmaServiceException>(() => cipher.DecryptData(envelope, service.SignerId));

            // The default constructor with an array of recipients must give an envelope that
            // either recipient can open.
            envelope = new CarmaCipher().EncryptData(Data, service.SignerId, new[] { service.SignerId, service.SecondId });
            Assert.Equal(Data, cipher.DecryptData(envelope, service.SecondId));
        }
    }
}
