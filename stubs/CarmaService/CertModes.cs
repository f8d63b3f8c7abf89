// The replacement of the Carma service for Security: the certificate and store modes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CarmaService
{
    public partial class Dispatcher
    {
        private void RegisterCertModes(Dictionary<int, ModeHandler> h)
        {
            h[24] = r => new ModeReply();
            h[37] = EnumStore;
            h[38] = EnumCert;
            h[34] = r => Json("certInfo", CertJson.CertInfo(Stores.Get((string)r.Json["senderCertId"]), Stores));
            h[70] = GetCertInfoMulty;
            h[45] = r => Json("certInfos", Infos(LoadCerts(r.Data, null).Select(c => Added(CertStores.DefaultLocation, CertStores.TempStore, c))));
            h[46] = SetCertPk;
            h[65] = r => Json("certInfos", Infos(LoadCerts(r.Data, null)));
            h[80] = r => Json("certInfos", Infos(LoadCerts(r.Data, null)));
            h[35] = r => Json("fileData", Convert.ToBase64String(Stores.Get((string)r.Json["senderCertId"]).RawData));
            h[60] = Import;
            h[39] = ShowCert;
            h[73] = DeleteFromTempStore;
        }

        private static ModeReply Json(string key, JToken value) => new ModeReply { Json = new JObject { [key] = value } };

        private JArray Infos(IEnumerable<X509Certificate2> certs) => new JArray(certs.Select(c => CertJson.CertInfo(c, Stores)));

        private X509Certificate2 Added(string location, string name, X509Certificate2 cert)
        {
            Stores.Add(location, name, cert);
            return cert;
        }

        /// <summary>The first store of the request's currentStores (sscu/My by default).</summary>
        private static (string Location, string Name) CurrentStore(JObject json) =>
            json["currentStores"] is JArray { Count: > 0 } stores
                ? ((string)stores[0]["location"], (string)stores[0]["name"])
                : (CertStores.DefaultLocation, CertStores.DefaultName);

        /// <summary>Certificates from DER or PEM, a PKCS#7 certificate bag, or PKCS#12.</summary>
        public static List<X509Certificate2> LoadCerts(byte[] data, string password)
        {
            X509ContentType type;
            try
            {
                type = X509Certificate2.GetCertContentType(data);
            }
            catch (CryptographicException)
            {
                type = X509ContentType.Unknown;
            }
            switch (type)
            {
                case X509ContentType.Cert:
                    return new List<X509Certificate2> { X509CertificateLoader.LoadCertificate(data) };
                case X509ContentType.Pkcs7:
                    var cms = new SignedCms();
                    cms.Decode(data);
                    return cms.Certificates.ToList();
                case X509ContentType.Pfx:
                    return X509CertificateLoader.LoadPkcs12Collection(data, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet)
                        .OrderByDescending(c => c.HasPrivateKey).ToList();
                default:
                    throw new ServiceFault(0x3EFB, "The data is not a certificate.");
            }
        }

        private ModeReply EnumStore(ModeRequest r) =>
            Json("stores", new JArray(Stores.StoreNames((string)r.Json["storeAddress"]?["location"])));

        private ModeReply EnumCert(ModeRequest r)
        {
            var stores = r.Json["storeAddress"] is JObject { } address && !string.IsNullOrEmpty((string)address["name"])
                ? new[] { ((string)address["location"], (string)address["name"]) }
                : (r.Json["currentStores"] as JArray ?? new JArray()).Select(s => ((string)s["location"], (string)s["name"])).ToArray();
            var ids = stores.SelectMany(s => Stores.InStore(s.Item1, s.Item2)).Select(CertStores.IdOf).Distinct();
            return Json("certificates", new JArray(ids));
        }

        private ModeReply GetCertInfoMulty(ModeRequest r)
        {
            var now = DateTime.Now;
            var certs = ((string)r.Json["senderCertId"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Stores.Get)
                .Where(c => r.Json["needExtraction"]?.Value<bool>() != true || (c.NotBefore <= now && now <= c.NotAfter));
            return Json("certInfos", Infos(certs));
        }

        private ModeReply SetCertPk(ModeRequest r)
        {
            string password = r.Json["params"] is JValue { Type: JTokenType.String } p ? Encoding.UTF8.GetString(Convert.FromBase64String((string)p)) : null;
            var certs = LoadCerts(r.Data, password);
            if (!certs.Any(c => c.HasPrivateKey))
                throw new ServiceFault(0x3EFB, "The data holds no private key.");
            return Json("certInfos", Infos(certs.Select(c => Added(CertStores.DefaultLocation, CertStores.DefaultName, c)).ToList()));
        }

        private ModeReply Import(ModeRequest r)
        {
            var (location, name) = CurrentStore(r.Json);
            var ids = new JArray();
            using var zip = new ZipArchive(new MemoryStream(r.Data), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries.Where(e => e.Length > 0))
            {
                using var stream = entry.Open();
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                foreach (var cert in LoadCerts(bytes.ToArray(), null))
                    ids.Add(CertStores.IdOf(Added(location, name, cert)));
            }
            return Json("certificates", ids);
        }

        private ModeReply ShowCert(ModeRequest r)
        {
            var cert = Stores.Get((string)r.Json["senderCertId"]);
            Console.WriteLine($"[showcert] {cert.Subject}; issuer {cert.Issuer}; serial {cert.SerialNumber}; "
                + $"{cert.NotBefore:yyyy-MM-dd} - {cert.NotAfter:yyyy-MM-dd}; {CertStores.IdOf(cert)}; status {Stores.Validity(cert)}");
            return new ModeReply();
        }

        private ModeReply DeleteFromTempStore(ModeRequest r)
        {
            string id = (string)r.Json["senderCertId"];
            if (!Stores.Remove(CertStores.DefaultLocation, CertStores.TempStore, id))
                throw new ServiceFault(ServiceFault.NeedCert, $"Certificate {id} is not in {CertStores.TempStore}.", id);
            return new ModeReply();
        }
    }
}
