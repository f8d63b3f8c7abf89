/*
 * Checks the client transports against the shared test service. HTTP and named-pipe clients ping
 * it, agree on the version and answer the same calls, an init string reconfigures a client, and
 * service failures surface as typed exceptions.
 */
using Briraria.Carma.Cryptography.Client;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    /// <summary>
    /// Belongs to the xUnit "service" collection, so it receives the one shared ServiceFixture and
    /// does not run in parallel with the other classes of that collection.
    /// </summary>
    [Collection("service")]
    public class ConnectionTests
    {
        private readonly ServiceFixture service;

        public ConnectionTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void HttpClientPingsChecksVersionAndKeepsStores()
        {
            var client = new CarmaHttpClient();
            Assert.True(client.PingService(true, out var error), error);
            client.CheckVersion();

            var store = new CarmaStoreNameAddress("sscu", CarmaService.CertStores.TempStore);
            client.SetStores(new[] { store });
            // Setting one store leaves two entries in the list, the given one among them.
            Assert.Equal(2, client.CurrentStores.Count);
            Assert.Contains(store, client.CurrentStores);
        }

        [Fact]
        public void InitStringSetsServerAndClientId()
        {
            // Nothing answers on this address; the SERVER value of the init string has to replace
            // it.
            var client = new CarmaClient("http://127.0.0.1:1");
            client.Init("SERVER=\"" + CarmaClientBase.DefaultUrl + "\";CLIENT_ID=;");
            Assert.Equal(CarmaClientBase.DefaultUrl, client.UrlAddress);
            Assert.Contains("CLIENT_ID=" + client.ClientId, client.InitString);
        }

        [Fact]
        public void UnreachableServiceFailsThePing()
        {
            // Nothing answers here, so the ping returns false with an error text and CheckVersion
            // throws.
            var client = new CarmaClient("http://127.0.0.1:1");
            Assert.False(client.PingService(false, out var error));
            Assert.NotEmpty(error);
            Assert.Throws<CarmaServiceException>(() => client.CheckVersion());
        }

        [Fact]
        public void PipeClientSpeaksTheSameCalls()
        {
            var client = new CarmaPipeClient("pipe://localhost/" + ServiceFixture.PipeName);
            Assert.True(client.PingService(true, out var error), error);
            client.CheckVersion();
            Assert.Contains(service.SignerId, client.EnumCertificates(new CarmaStoreNameAddress()));
            Assert.Equal(service.Signer.RawData, client.GetCert(service.SignerId));
        }

        [Fact]
        public void ServiceErrorsReachTheCaller()
        {
            var client = ServiceFixture.NewClient();
            // "0000" is an id the service does not hold; NeedCertId reports the requested id back
            // to the caller.
            var needCert = Assert.Throws<NeedCertException>(() => client.GetCert("0000"));
            Assert.Equal("0000", needCert.NeedCertId);

            // Three arbitrary bytes are no certificate, so the service's failure arrives as a
            // CarmaServiceException with a message.
            var error = Assert.Throws<CarmaServiceException>(() => client.ParseCert(new byte[] { 1, 2, 3 }));
            Assert.False(string.IsNullOrEmpty(error.Message));
        }
    }
}
