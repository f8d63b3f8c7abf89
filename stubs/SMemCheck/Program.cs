// The replacement of the Carma service for Security: the check, run under Mono, of the shared-memory
// transport (smem://localhost/carma) and of the registration lookup (GetLocalhostUrl). It starts the
// shared-memory end in this process, in front of the HTTP replacement on 127.0.0.1:PORT.
// Usage: mono SMemCheck.exe [PORT]   (exit code = number of failed steps)
using System;
using System.IO;
using System.Linq;
using Briraria.Carma.Cryptography.Client;
using CarmaService.SMem;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SMemCheck
{
    public static class Program
    {
        private const string Password = "smem-check";
        private static int _failures;

        public static int Main(string[] args)
        {
            string http = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "18090");
            new SMemService("carma", http).Start();

            var smem = new CarmaClient("smem://localhost/carma");
            Check("smem PingService", () => Ping(smem));
            Check("smem EnumStores", () => string.Join(", ", smem.EnumStores("", "")));
            Check("smem EnumStoresAsync", () => string.Join(", ", smem.EnumStoresAsync("", "").Result));
            Check("smem CheckVersion (GET)", () => { smem.CheckVersion(); return "ok"; });
            string certId = null;
            Check("smem SetCertWithPrivateKey", () => certId = smem.SetCertWithPrivateKey(Pfx(), Password).First(c => c.HasPrivateKey).CertId);
            var data = System.Text.Encoding.UTF8.GetBytes("Signed over shared memory.");
            byte[] signature = null;
            Check("smem Sign (detached)", () => (signature = smem.Sign(data, certId)).Length + " bytes");
            Check("smem Verify", () => Expect(smem.Verify(data, signature), true));
            Check("smem Verify (altered data)", () => Expect(smem.Verify(Enumerable.Reverse(data).ToArray(), signature), false));
            // 3 MiB each way: the request and the reply span several shared-memory messages of 1 MiB
            var large = new byte[3 * 1024 * 1024 + 5];
            new Random(1).NextBytes(large);
            byte[] attached = null;
            Check("smem Sign (attached, 3 MiB)", () => (attached = smem.Sign2(large, null, certId, Briraria.Carma.Cryptography.CertInclude.FullChain, true)).Length + " bytes");
            Check("smem Verify (attached, 3 MiB)", () => Expect(smem.Verify(attached), true));

            var registered = new CarmaClient("http://localhost");
            Check("registration UrlAddress", () => registered.UrlAddress.StartsWith(http) ? registered.UrlAddress : throw new Exception(registered.UrlAddress));
            Check("registration PingService", () => Ping(registered));

            Console.WriteLine(_failures == 0 ? "smem check: all passed" : "smem check: " + _failures + " failed");
            return _failures;
        }

        private static void Check(string name, Func<string> step)
        {
            try
            {
                Console.WriteLine("PASS " + name + ": " + step());
            }
            catch (Exception e)
            {
                _failures++;
                var cause = e.GetBaseException();
                Console.WriteLine("FAIL " + name + ": " + cause.GetType().Name + ": " + cause.Message + " " + cause.StackTrace?.Split('\n')[0].Trim());
            }
        }

        private static string Ping(CarmaClient client) =>
            client.PingService(false, out string error) ? "ok" : throw new Exception(error);

        private static string Expect(VerifyResult result, bool valid) =>
            result.IsSignValid == valid ? result.ToString() : throw new Exception("unexpected: " + result.ToTechnicalResultString());

        /// <summary>A self-signed RSA certificate with its key, as PKCS#12.</summary>
        private static byte[] Pfx()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = generator.GenerateKeyPair();
            var name = new X509Name("CN=Carma SMem Check, O=Security Tests");
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            var cert = builder.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
            var store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            store.SetKeyEntry("check", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, Password.ToCharArray(), new SecureRandom());
                return pfx.ToArray();
            }
        }
    }
}
