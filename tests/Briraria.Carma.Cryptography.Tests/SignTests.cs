/*
 * Tests the client's signing calls end to end and checks their output with .NET's SignedCms rather
 * than trusting the service's own reports. The cases cover attached and detached signatures, the
 * three certificate-inclusion modes, adding signers and countersigners, large inputs, attribute
 * certificates and signing a precomputed hash. They also cover verification results, extraction of
 * signed content, console display and the faults raised for bad input. Checked and ReadAll are
 * shared helpers; SignInfoTests reuses ReadAll. Many calls are made again through their stream,
 * async and file-path overloads, and each must produce an equally valid signature.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Briraria.Carma.Cryptography.Client;
using Xunit;

namespace Briraria.Carma.Cryptography.Tests
{
    [Collection("service")]
    public class SignTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("The document to sign.");
        private readonly ServiceFixture service;
        private readonly CarmaClient client = ServiceFixture.NewClient();

        public SignTests(ServiceFixture service) => this.service = service;

        /// <summary>Decodes a signature (detached over <paramref name="data"/> when given) and checks every signer.</summary>
        internal static SignedCms Checked(byte[] signature, byte[] data = null)
        {
            var cms = data == null ? new SignedCms() : new SignedCms(new ContentInfo(data), true);
            cms.Decode(signature);
            // Only the signatures are checked, not chain trust, because the test root is not
            // trusted by the machine.
            cms.CheckSignature(true);
            return cms;
        }

        [Fact]
        public async Task DataIsSignedAttachedOrDetachedWithTheChosenCertificates()
        {
            var detached = Checked(client.Sign(Data, service.SignerId), Data);
            Assert.Equal(service.Signer, detached.SignerInfos[0].Certificate);
            // The default Sign includes the issuing root along with the signer's certificate.
            Assert.Contains(service.Root, detached.Certificates.Cast<X509Certificate2>());

            var attached = Checked(client.Sign2(Data, null, service.SignerId, CertInclude.OnlyEndCert, true));
            Assert.Equal(Data, attached.ContentInfo.Content);
            Assert.Equal(new[] { service.Signer }, attached.Certificates.Cast<X509Certificate2>());

            var bare = new SignedCms();
            bare.Decode(client.Sign2(new MemoryStream(Data), null, service.SignerId, CertInclude.No, true));
            Assert.Empty(bare.Certificates);
            // With no certificates embedded, verification only works when the signer's certificate
            // is supplied from outside.
            bare.CheckSignature(new X509Certificate2Collection(service.Signer), true);

            Checked(client.Sign(new MemoryStream(Data), service.SignerId), Data);
            Checked(await ReadAll(await client.SignAsync(new MemoryStream(Data), service.SignerId)), Data);
            Checked(await ReadAll(await client.Sign2StreamAsync(new MemoryStream(Data), null, service.SignerId, CertInclude.FullChain, true)));
            // The token is already cancelled, and ThrowsAnyAsync also accepts derived types such
            // as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.Sign2StreamAsync(new MemoryStream(Data), null, service.SignerId, CertInclude.FullChain, true, token: new CancellationToken(true)));
            // Sign2Stream returns its stream directly, unlike the async variants, which have to be
            // awaited first.
            Checked(await ReadAll(client.Sign2Stream(new MemoryStream(Data), null, service.SignerId, CertInclude.FullChain, true)));
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, Data);
            Checked(client.Sign(file, service.SignerId), Data);
            Checked(client.Sign2(file, null, service.SignerId, CertInclude.FullChain, true));
            File.Delete(file);

            var info = client.GetSignInfo(client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true, false, "A comment", "urn:doc:1")).Single();
            Assert.Equal("A comment", info.Comment);
            Assert.Equal("urn:doc:1", info.Uri);
        }

        [Fact]
        public void SignerIsAddedToDetachedAndAttachedSignatures()
        {
            var detached = client.Sign(Data, service.SignerId);
            // Passing the existing detached signature with the last flag set adds the second
            // signer, and the result is still detached over Data.
            var both = Checked(client.Sign2(Data, detached, service.SecondId, CertInclude.FullChain, false, true), Data);
            // The signer thumbprints are compared in sorted order, because the order of
            // SignerInfos is not asserted.
            Assert.Equal(new[] { service.SignerId, service.SecondId }.Order(), both.SignerInfos.Cast<SignerInfo>().Select(s => s.Certificate.Thumbprint).Order());

            var attached = client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true);
            // An attached signature is passed as the data with the add flag, and the original
            // content has to survive inside it.
            var twice = Checked(client.Sign2(attached, null, service.SecondId, CertInclude.FullChain, true, true));
            Assert.Equal(2, twice.SignerInfos.Count);
            Assert.Equal(Data, twice.ContentInfo.Content);
        }

        [Fact]
        public async Task DataLargerThanAChunkTravelsInSeveralRequests()
        {
            // That is 4,194,321 bytes, whose 17 extra bytes leave a remainder after the whole
            // mebibytes; the seed 1 makes the content the same on every run.
            var data = new byte[4 * 1024 * 1024 + 17];
            new Random(1).NextBytes(data);
            var attached = client.Sign2(data, null, service.SignerId, CertInclude.FullChain, true);
            Assert.Equal(data, Checked(attached).ContentInfo.Content);
            // The arguments are the inclusion mode, attached output, no existing signature, the
            // signer, and no comment or URI, then the input stream.
            var stream = await client.CardDocsStreamSign(CertInclude.FullChain, true, null, service.SecondId, null, null, new MemoryStream(data), default);
            Assert.Equal(data, Checked(await ReadAll(stream)).ContentInfo.Content);
            var detached = client.Sign(data, service.SignerId);
            Assert.True(client.GetSignInfo(data, detached).Single().VerifyResult.IsSignValid);
            Assert.True((await client.GetSignInfoAsync(new MemoryStream(data), detached)).Single().VerifyResult.IsSignValid);
        }

        [Fact]
        public void SigningFaultsReachTheCaller()
        {
            // An unknown thumbprint raises NeedCertException, which carries the id that was asked
            // for.
            Assert.Equal("00AA", Assert.Throws<NeedCertException>(() => client.Sign(Data, "00AA")).NeedCertId);
            // The root's private key was never registered (Pfx exports only its public part), so
            // signing with it fails.
            Assert.Throws<CarmaServiceException>(() => client.Sign(Data, service.RootId));
            // Countersigning plain data that is not a signature must fail.
            Assert.Throws<CarmaServiceException>(() => client.CoSign(Data, service.SecondId, CertInclude.No, 0, true));
        }

        [Fact]
        public async Task AttributeCertificateIsSignedIn()
        {
            var attrCert = CmsInputs.AttributeCertificate(service.Signer, service.Root);
            var signature = await ReadAll(client.SignAC(new MemoryStream(Data), service.SignerId, attrCert));
            var info = client.GetSignInfo(Data, signature).Single();
            Assert.Equal(service.SignerId, info.SignCert.CertId);
            // The test expects the issuer id of the attribute certificate to be the root's
            // thumbprint.
            Assert.Equal(service.RootId, info.AttrCert.IssuerUniqueId);
            Assert.Equal(attrCert, info.AttrCert.RawData);

            Assert.NotNull(client.GetSignInfo(Data, await ReadAll(await client.SignACAsync(new MemoryStream(Data), service.SignerId, attrCert))).Single().AttrCert);
            // The test expects this call to return a detached signature over Data that carries the
            // attribute certificate.
            Assert.NotNull(client.GetSignInfo(Data, await ReadAll(await client.CardDocsStreamDecrypt(service.SignerId, attrCert, new MemoryStream(Data), default))).Single().AttrCert);

            var cardDocs = await ReadAll(await client.CardDocsStreamSign(CertInclude.FullChain, true, null, service.SignerId, "card", "urn:card", new MemoryStream(Data), default));
            var cardInfo = client.GetSignInfo(cardDocs).Single();
            Assert.Equal(("card", "urn:card", true), (cardInfo.Comment, cardInfo.Uri, cardInfo.IsAttached));
        }

        [Fact]
        public void HashIsSigned()
        {
            var hash = SHA256.HashData(Data);
            // Signing a precomputed SHA-256 digest has to produce a detached signature that
            // verifies against the original data.
            var cms = Checked(client.SignHash(hash, service.SignerId, CertInclude.FullChain, false, "hashed"), Data);
            Assert.Equal(service.Signer, cms.SignerInfos[0].Certificate);
            Assert.Equal("hashed", client.GetSignInfo(Data, cms.Encode()).Single().Comment);
        }

        [Fact]
        public async Task SignerIsCounterSigned()
        {
            var signature = client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true);
            signature = client.Sign2(signature, null, service.SecondId, CertInclude.FullChain, true, true);
            // Index 1 picks the second signer info for the countersignature, so the first one must
            // stay without any.
            var cms = Checked(client.CoSign(signature, service.SecondId, CertInclude.OnlyEndCert, 1, true));
            Assert.Empty(cms.SignerInfos[0].CounterSignerInfos);
            Assert.Equal(service.Second, cms.SignerInfos[1].CounterSignerInfos[0].Certificate);

            // CertInclude.No still verifies here, because the certificates embedded by the earlier
            // FullChain calls stay in the CMS.
            cms = Checked(await ReadAll(client.CoSignStream(new MemoryStream(cms.Encode()), service.SignerId, CertInclude.No, 0, true)));
            Assert.Equal(1, cms.SignerInfos[0].CounterSignerInfos.Count);
        }

        [Fact]
        public void VerifyTellsGoodBadAndUnknownSignatures()
        {
            var good = client.Verify(client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true));
            Assert.True(good.IsSignValid && good.IsCertValid);
            Assert.Equal("DONE Valid", good.ToTechnicalResultString());
            Assert.Equal("Valid, valid", good.ToString());

            var tampered = client.Verify(Encoding.UTF8.GetBytes("Another document."), client.Sign(Data, service.SignerId));
            // Signing different data gives a valid structure whose signature check fails with this
            // result code.
            Assert.Equal(16109, tampered.SignatureVerifyResult);
            Assert.Equal("DONE Invalid", tampered.ToTechnicalResultString());

            // The orphan's root is unknown to the service, so its signature checks out but its
            // certificate does not.
            var orphan = ServiceFixture.MakeCertificate("CN=Orphan Signer", ServiceFixture.MakeCertificate("CN=Other Root", null));
            var badCert = client.Verify(new MemoryStream(Data), SignWith(orphan, X509IncludeOption.EndCertOnly));
            Assert.True(badCert.IsSignValid);
            Assert.Equal(16123, badCert.CertificateVerifyResult);
            Assert.StartsWith("DONE Invalid INVALID", badCert.ToTechnicalResultString());

            // With no certificate embedded, the service cannot check the signature and returns an
            // ERROR result.
            var unknown = client.Verify(Data, SignWith(orphan, X509IncludeOption.None));
            Assert.Equal(16199, unknown.SignatureVerifyResult);
            Assert.Equal("ERROR Подпись не проверена", unknown.ToTechnicalResultString());
        }

        /// <summary>
        /// Makes a detached signature locally with .NET, without the service, for certificates the
        /// service does not hold.
        /// </summary>
        private static byte[] SignWith(X509Certificate2 cert, X509IncludeOption include)
        {
            var cms = new SignedCms(new ContentInfo(Data), true);
            cms.ComputeSignature(new CmsSigner(cert) { IncludeOption = include });
            return cms.Encode();
        }

        [Fact]
        public void SignedDataIsExtracted()
        {
            var attached = client.Sign2(Data, null, service.SignerId, CertInclude.FullChain, true);
            Assert.Equal(Data, client.GetSignedData(attached));
            Assert.Equal(Data, client.GetSignedData(new MemoryStream(attached)));
            // A detached signature has no content to extract, so the call throws.
            Assert.Throws<CarmaServiceException>(() => client.GetSignedData(client.Sign(Data, service.SignerId)));
        }

        [Fact]
        public void SignaturesAreShown()
        {
            var detached = client.Sign(Data, service.SignerId);
            var attached = client.Sign2(Data, null, service.SecondId, CertInclude.FullChain, true);
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, attached);
            var output = new StringWriter();
            var console = Console.Out;
            // ShowSign writes to the console, so output is captured here and restored in finally,
            // leaving the rest of the run unaffected.
            Console.SetOut(output);
            try
            {
                client.ShowSign(Data, detached);
                // The attached signature carries its own content, so no data is passed and the
                // signature is read from the file path.
                client.ShowSign(null, file);
                client.ShowSignMulty(new MemoryStream(Encoding.UTF8.GetBytes("Another document.")), new List<byte[]> { detached });
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(file);
            }
            // The filter keeps only the lines that start with the prefix and three spaces, and the
            // test expects one of those per signature checked.
            var lines = output.ToString().Split('\n').Where(l => l.StartsWith("[showsign]   ")).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Matches("Carma Test Signer.*: signature Valid", lines[0]);
            Assert.Matches("Carma Test Second.*: signature Valid", lines[1]);
            // The detached signature shown against different data must be reported as invalid.
            Assert.Matches("Carma Test Signer.*: signature Invalid", lines[2]);
            Assert.Throws<CarmaServiceException>(() => client.ShowSign(Data, Data));
        }

        /// <summary>
        /// Copies the stream to its end into memory, without disposing the source stream.
        /// </summary>
        internal static async Task<byte[]> ReadAll(Stream stream)
        {
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            return memory.ToArray();
        }
    }
}
