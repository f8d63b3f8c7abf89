// The replacement of the Carma service for Security: in-memory certificate stores keyed by (location, name).
using System.Security.Cryptography.X509Certificates;

namespace CarmaService
{
    public class CertStores
    {
        public const string TempStore = "CARMATempStore";
        public const string DefaultLocation = "sscu";
        public const string DefaultName = "My";

        private readonly object _lock = new object();
        private readonly Dictionary<string, List<X509Certificate2>> _stores = new Dictionary<string, List<X509Certificate2>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<(string Location, string Name)> _names = new List<(string, string)>();

        public CertStores()
        {
            Store(DefaultLocation, DefaultName);
            Store(DefaultLocation, TempStore);
        }

        public static string IdOf(X509Certificate2 cert) => cert.Thumbprint;

        public static bool IsSelfSigned(X509Certificate2 cert) =>
            cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);

        /// <summary>The store names held at a location (all of them when location is empty).</summary>
        public string[] StoreNames(string location)
        {
            lock (_lock)
            {
                return _names.Where(n => string.IsNullOrEmpty(location) || string.Equals(n.Location, location, StringComparison.OrdinalIgnoreCase))
                    .Select(n => n.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }

        public X509Certificate2 Get(string certId) =>
            TryGet(certId) ?? throw new ServiceFault(ServiceFault.NeedCert, $"Certificate {certId} was not found.", certId);

        public X509Certificate2 TryGet(string certId) =>
            All.FirstOrDefault(c => string.Equals(IdOf(c), certId?.Trim(), StringComparison.OrdinalIgnoreCase));

        public IEnumerable<X509Certificate2> All
        {
            get
            {
                lock (_lock)
                {
                    return _stores.Values.SelectMany(s => s).DistinctBy(IdOf).ToList();
                }
            }
        }

        public IEnumerable<X509Certificate2> InStore(string location, string name)
        {
            lock (_lock)
            {
                return _stores.TryGetValue(Key(location, name), out var list) ? list.ToList() : new List<X509Certificate2>();
            }
        }

        public void Add(string location, string name, X509Certificate2 cert)
        {
            lock (_lock)
            {
                var list = Store(location, name);
                int i = list.FindIndex(c => IdOf(c) == IdOf(cert));
                if (i < 0)
                    list.Add(cert);
                else if (cert.HasPrivateKey || !list[i].HasPrivateKey)
                    list[i] = cert;
            }
        }

        public bool Remove(string location, string name, string certId)
        {
            lock (_lock)
            {
                return _stores.TryGetValue(Key(location, name), out var list)
                    && list.RemoveAll(c => string.Equals(IdOf(c), certId?.Trim(), StringComparison.OrdinalIgnoreCase)) > 0;
            }
        }

        /// <summary>Chain status with the self-signed certificates of the stores as the only trusted roots, no revocation.</summary>
        public X509ChainStatusFlags Validity(X509Certificate2 cert)
        {
            using var chain = new X509Chain();
            var policy = chain.ChainPolicy;
            policy.RevocationMode = X509RevocationMode.NoCheck;
            policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            policy.DisableCertificateDownloads = true;
            foreach (var c in All)
                (IsSelfSigned(c) ? policy.CustomTrustStore : policy.ExtraStore).Add(c);
            chain.Build(cert);
            return chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (f, s) => f | s.Status);
        }

        /// <summary>The issuer from the stores (subject name and key identifier match), or null; null for a self-signed certificate.</summary>
        public X509Certificate2 IssuerOf(X509Certificate2 cert)
        {
            if (IsSelfSigned(cert))
                return null;
            var aki = cert.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().FirstOrDefault()?.KeyIdentifier;
            return All.Where(c => c.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
                .FirstOrDefault(c => aki == null
                    || c.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault() is not { } ski
                    || ski.SubjectKeyIdentifierBytes.Span.SequenceEqual(aki.Value.Span));
        }

        private static string Key(string location, string name) =>
            (string.IsNullOrEmpty(location) ? DefaultLocation : location) + "|" + (string.IsNullOrEmpty(name) ? DefaultName : name);

        private List<X509Certificate2> Store(string location, string name)
        {
            string key = Key(location, name);
            if (!_stores.TryGetValue(key, out var list))
            {
                _stores[key] = list = new List<X509Certificate2>();
                _names.Add((string.IsNullOrEmpty(location) ? DefaultLocation : location, string.IsNullOrEmpty(name) ? DefaultName : name));
            }
            return list;
        }
    }
}
