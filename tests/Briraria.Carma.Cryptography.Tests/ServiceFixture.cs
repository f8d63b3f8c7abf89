/*
 * Runs a single in-process service for the whole test run and loads it with a fresh RSA
 * certificate hierarchy before any test uses it. The constructor starts the server first, then
 * builds the root, then two end certificates issued by that root. It then registers each end
 * certificate with its key as password-protected PKCS#12 through a client on the default address.
 * xUnit builds one instance for the "service" collection, hands it to every class in that
 * collection, and disposes it, stopping the server, after the last of them.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography.Client;
using CarmaService;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    /// <summary>
    /// Starts the service replacement once for the run (HTTP on the client's default address and a
    /// pipe of its own) and registers an RSA root and two end certificates with their keys.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string PipeName = "CarmaTests";
        /// <summary>
        /// The same password protects each exported PKCS#12 and unlocks it when the service imports
        /// it.
        /// </summary>
        public const string Password = "test-password";

        public ServiceFixture()
        {
            // The server has to be running before the registration below, because that goes over
            // HTTP to it.
            Server = new CarmaServer(8080, PipeName);
            Server.Start();
            // The root is only built and never registered, so the service holds no private key for
            // it.
            Root = MakeCertificate("CN=Carma Test Root, O=Security Tests", null);
            Signer = MakeCertificate("CN=Carma Test Signer, O=Security Tests", Root);
            Second = MakeCertificate("CN=Carma Test Second, O=Security Tests", Root);
            var client = NewClient();
            foreach (var cert in new[] { Signer, Second })
                client.SetCertWithPrivateKey(Pfx(cert, Root), Password);
        }

        public CarmaServer Server { get; }
        public X509Certificate2 Root { get; }
        public X509Certificate2 Signer { get; }
        public X509Certificate2 Second { get; }
        public string RootId => Root.Thumbprint;
        public string SignerId => Signer.Thumbprint;
        public string SecondId => Second.Thumbprint;

        public static CarmaClient NewClient() => new CarmaClient(CarmaClientBase.DefaultUrl);

        /// <summary>An RSA certificate with its key: self-signed CA when issuer is null, else an end certificate.</summary>
        public static X509Certificate2 MakeCertificate(string subject, X509Certificate2 issuer, DateTimeOffset? notAfter = null)
        {
            // The key is disposed when the method returns; the returned certificate keeps its own
            // copy through CreateSelfSigned or CopyWithPrivateKey.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The path length constraint is turned off by the false third argument, so the 0
            // passed for it has no effect.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer == null, false, 0, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            // Backdating the start by a day makes the certificate valid at once.
            var from = DateTimeOffset.UtcNow.AddDays(-1);
            // Unless notAfter is given, a root lasts two years and an end certificate one, so an
            // end certificate never outlives its issuer.
            var to = notAfter ?? (issuer == null ? DateTimeOffset.UtcNow.AddYears(2) : DateTimeOffset.UtcNow.AddYears(1));
            if (issuer == null)
                return request.CreateSelfSigned(from, to);
            // The serial is the 8 bytes of the current tick count.
            var serial = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            // Create signs with the issuer's private key and returns a certificate without one, so
            // the new key is attached on the next line.
            using var cert = request.Create(issuer, from, to, serial);
            return cert.CopyWithPrivateKey(key);
        }

        public static byte[] Pfx(X509Certificate2 cert, X509Certificate2 issuer)
        {
            // The issuer is copied from its raw bytes, so only its public part goes into the
            // PKCS#12 and the root's key is never exported.
            var collection = new X509Certificate2Collection { cert, new X509Certificate2(issuer.RawData) };
            return collection.Export(X509ContentType.Pkcs12, Password);
        }

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// This empty class only binds the "service" collection name to ServiceFixture for xUnit.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
