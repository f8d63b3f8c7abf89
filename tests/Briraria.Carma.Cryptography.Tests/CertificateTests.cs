/*
 * Runs CarmaClient's certificate calls against a running service and checks the replies, using the
 * certificates and ids that the injected ServiceFixture exposes. Most tests make fresh
 * certificates with ServiceFixture.MakeCertificate and assert only that their thumbprints are
 * present or absent, not that a store holds an exact list. xUnit does not run tests of one
 * collection in parallel with each other, so these calls never overlap.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography.Client;
using CarmaService;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    /// <summary>
    /// The name must match the collection definition that supplies ServiceFixture, or xUnit cannot
    /// find a value for the constructor argument and fails the tests.
    /// </summary>
    [Collection("service")]
    public class CertificateTests
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// client.
        /// </summary>
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public CertificateTests(ServiceFixture service) => this.service = service;

        [Fact]
        public async Task StoresAreEnumerated()
        {
            Assert.Contains("My", client.EnumStores("sscu", ""));
            // CertStores comes from the service's own namespace, so the test and the service use
            // the same temp store name.
            Assert.Contains(CertStores.TempStore, await client.EnumStoresAsync("sscu", ""));
            Assert.Contains("My", await client.GetStoreAddressesAsync("sscu", ""));
        }

        [Fact]
        public async Task CertificatesOfAStoreAreEnumerated()
        {
            var store = new CarmaStoreNameAddress("sscu", "My");
            Assert.Contains(service.SignerId, client.EnumCertificates(store));
            Assert.Contains(service.SecondId, await client.EnumCertificatesAsync(store));
            Assert.Contains(service.SignerId, await client.GetCertIds(store, CancellationToken.None));
            // The signer is listed under "My" but not under the temp store, so the two store names
            // select different lists.
            Assert.DoesNotContain(service.SignerId, client.EnumCertificates(new CarmaStoreNameAddress("sscu", CertStores.TempStore)));
        }

        [Fact]
        public async Task CertInfoArrivesWholeWithItsChain()
        {
            var info = client.GetCertInfo(service.SignerId);
            Assert.Equal(service.SignerId, info.CertId);
            Assert.True(info.HasPrivateKey);
            Assert.Equal(X509ChainStatusFlags.NoError, info.ValidityStatus);
            Assert.False(info.Expired);
            Assert.Equal(service.Signer.RawData, info.RawData);
            Assert.Equal("Carma Test Signer", info.SubjectTags["CN"]);
            Assert.Equal(service.RootId, info.IssuerCert.CertId);
            // X509Certificate2.NotAfter is in local time, so it is converted to UTC before it is
            // compared, and the two times may differ by up to one second.
            Assert.Equal(service.Signer.NotAfter.ToUniversalTime(), info.ValidToUTC, TimeSpan.FromSeconds(1));
            Assert.Contains(info.Extensions, e => e.OidValue == "2.5.29.19");

            var infos = client.GetCertInfoMulty(new[] { service.SignerId, service.SecondId });
            // The infos come back in the same order as the requested ids.
            Assert.Equal(new[] { service.SignerId, service.SecondId }, infos.Select(i => i.CertId));
            Assert.Equal(2, (await client.GetCertInfoMultyAsync(new[] { service.SignerId, service.SecondId })).Length);
            Assert.Single(await client.GetCertInfosAsync(new[] { service.SecondId }, true));
            // An empty id list gives an empty result rather than an error.
            Assert.Empty(await client.GetCertInfoMultyAsync(new string[0]));
        }

        [Fact]
        public void ChainValidityIsReported()
        {
            // The date an hour in the past is what the later asserts expect to be reported as
            // Expired and NotTimeValid.
            var expired = ServiceFixture.MakeCertificate("CN=Expired", service.Root, DateTimeOffset.UtcNow.AddHours(-1));
            // The issuing root is made here and never registered with the service, so the chain
            // cannot be built up to a known root.
            var orphan = ServiceFixture.MakeCertificate("CN=Orphan", ServiceFixture.MakeCertificate("CN=Unknown Root", null));
            // Each SetCert2 call is expected to return one info, so infos[0] is the expired
            // certificate and infos[1] is the orphan.
            var infos = client.SetCert2(expired.RawData).Concat(client.SetCert2(orphan.RawData)).ToArray();

            Assert.True(client.GetCertInfo(infos[0].CertId).Expired);
            Assert.True(client.GetCertInfo(infos[0].CertId).ValidityStatus.HasFlag(X509ChainStatusFlags.NotTimeValid));
            Assert.NotEqual(X509ChainStatusFlags.NoError, client.GetCertInfo(infos[1].CertId).ValidityStatus);
            // When the flag is true, the expired certificate is left out of the result entirely.
            Assert.Empty(client.GetCertInfoMulty(new[] { infos[0].CertId }, true));
        }

        [Fact]
        public async Task CertificatesAreRegisteredInTheTempStore()
        {
            var cert = ServiceFixture.MakeCertificate("CN=Registered", service.Root);
            // Assert.Single both checks that there is exactly one info and returns it.
            var info = Assert.Single(client.SetCert2(cert.RawData));
            Assert.Equal(cert.Thumbprint, info.CertId);
            Assert.False(info.HasPrivateKey);
            Assert.Contains(cert.Thumbprint, client.EnumCertificates(new CarmaStoreNameAddress("sscu", CertStores.TempStore)));

            // Registering the same certificate again, through three more entry points, gives the
            // same single id each time and does not fail.
            Assert.Equal(cert.Thumbprint, (await client.SetCert2Async(cert.RawData)).Single().CertId);
            Assert.Equal(cert.Thumbprint, (await client.Set2Async(cert.RawData, CancellationToken.None)).Single().CertId);
            Assert.Equal(cert.Thumbprint, (await client.ListCertsAsync(caMode.mode_setcert2, cert.RawData)).Single().CertId);

            client.DeleteCertFromTempStore(cert.Thumbprint);
            Assert.DoesNotContain(cert.Thumbprint, client.EnumCertificates(new CarmaStoreNameAddress("sscu", CertStores.TempStore)));
            // Once the certificate is deleted, a second delete of the same thumbprint throws
            // NeedCertException.
            Assert.Throws<NeedCertException>(() => client.DeleteCertFromTempStore(cert.Thumbprint));
        }

        [Fact]
        public void CertificateWithPrivateKeyIsImported()
        {
            var cert = ServiceFixture.MakeCertificate("CN=With Key", service.Root);
            // The PKCS#12 also carries the root, so more than one info can come back, and the test
            // only looks for the one with the key.
            var infos = client.SetCertWithPrivateKey(ServiceFixture.Pfx(cert, service.Root), ServiceFixture.Password);
            Assert.Contains(infos, i => i.CertId == cert.Thumbprint && i.HasPrivateKey);
            Assert.True(client.GetCertInfo(cert.Thumbprint).HasPrivateKey);

            // The same PKCS#12 with the wrong password is rejected with CarmaServiceException.
            Assert.Throws<CarmaServiceException>(() => client.SetCertWithPrivateKey(ServiceFixture.Pfx(cert, service.Root), "wrong"));
        }

        [Fact]
        public async Task CertificatesAreParsedWithoutBeingStored()
        {
            var cert = ServiceFixture.MakeCertificate("CN=Parsed, O=Security Tests", service.Root);
            var info = Assert.Single(client.ParseCert(cert.RawData));
            Assert.Equal(cert.Thumbprint, info.CertId);
            Assert.Equal(cert.PublicKey.EncodedKeyValue.RawData, info.PublicKey.EncodedKeyValue.RawData);
            Assert.Contains(info.HashAlgs, a => a.Value == "2.16.840.1.101.3.4.2.1");
            Assert.Contains(info.Extensions, e => e.OidValue == "2.5.29.14");
            Assert.Equal("Parsed", info.SubjectTags["CN"]);
            // Parsing does not store the certificate, so fetching it by thumbprint fails.
            Assert.Throws<NeedCertException>(() => client.GetCert(cert.Thumbprint));

            Assert.Equal(cert.Thumbprint, (await client.ParseCertAsync(cert.RawData)).Single().CertId);
            Assert.Equal(cert.Thumbprint, (await client.CallParseCertSelectedModeAsync(cert.RawData, caMode.mode_parseCertDefaultDnFormat)).Single().CertId);
            Assert.Contains("Parsed", client.ParseCertDefaultDnFormat(cert.RawData).Single().Subject);
        }

        [Fact]
        public void CertificatesAreFetchedImportedAndShown()
        {
            Assert.Equal(service.Signer.RawData, client.GetCert(service.SignerId));

            var imported = ServiceFixture.MakeCertificate("CN=Imported", service.Root);
            using (var zip = new MemoryStream())
            {
                // leaveOpen is true so that zip can still be read after the archive is disposed.
                // Disposing the archive before ToArray is what writes the zip's central directory.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry("imported.cer").Open())
                    entry.Write(imported.RawData);
                client.Import(zip.ToArray());
            }
            // The default address is expected to list the certificate that came from the zip.
            Assert.Contains(imported.Thumbprint, client.EnumCertificates(new CarmaStoreNameAddress()));

            client.ShowCert2(service.SignerId);
            // An id the service does not know makes ShowCert2 throw NeedCertException.
            Assert.Throws<NeedCertException>(() => client.ShowCert2("0000"));
        }

        [Fact]
        public void CertInfoSerializesWithSystemTextJson()
        {
            var info = client.ParseCert(service.Signer.RawData).Single();
            var json = System.Text.Json.JsonSerializer.Serialize(info);
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var publicKey = document.RootElement.GetProperty("PublicKey");
            // The PublicKey is written as an object whose Oid is the friendly name and whose
            // EncodedKeyValue is a non-empty string.
            Assert.Equal("RSA", publicKey.GetProperty("Oid").GetString());
            Assert.False(string.IsNullOrEmpty(publicKey.GetProperty("EncodedKeyValue").GetString()));
            Assert.Equal(service.SignerId, document.RootElement.GetProperty("CertId").GetString());

            info.PublicKey = new PublicKey(new System.Security.Cryptography.Oid("1.3.101.112"), new System.Security.Cryptography.AsnEncodedData(new byte[0]), new System.Security.Cryptography.AsnEncodedData(new byte[32]));
            using var unknownKey = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(info));
            Assert.False(unknownKey.RootElement.GetProperty("PublicKey").TryGetProperty("Key", out _));
            var options = new System.Text.Json.JsonSerializerOptions();
            options.Converters.Add(new Client.Converters.PublicKeyConverter());
            // PublicKeyConverter does not read JSON back. ThrowsAny also accepts exceptions
            // derived from NotSupportedException.
            Assert.ThrowsAny<NotSupportedException>(() => System.Text.Json.JsonSerializer.Deserialize<PublicKey>("{}", options));
        }
    }
}
