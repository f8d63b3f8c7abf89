// Signs a file detached through the Carma service and verifies the signature.
// Usage: dotnet run --project examples/SignExample -- FILE [SERVICE_URL]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client;

if (args.Length < 1)
{
    Console.WriteLine("Usage: SignExample FILE [SERVICE_URL]");
    return 1;
}
var client = new CarmaClient(args.Length > 1 ? args[1] : "http://127.0.0.1:8080");

// A self-signed RSA test certificate, registered with the service together with its key.
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=Sign Example, O=Security", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var certId = client.SetCertWithPrivateKey(cert.Export(X509ContentType.Pkcs12, "example"), "example")[0].CertId;

byte[] signature = client.Sign2(args[0], null, certId, CertInclude.FullChain, false);
byte[] data = File.ReadAllBytes(args[0]);
SignInfo info = client.GetSignInfo(data, signature)[0];
VerifyResult result = client.Verify(data, signature);

Console.WriteLine($"Signed {args[0]}: {signature.Length} bytes of detached CMS signature");
Console.WriteLine($"Signer: {info.SignCert.Subject}");
Console.WriteLine($"Verify: {result}");
return result.IsSignValid ? 0 : 2;
