/*
 * A certificate that the service holds, named by its CertId. A certificate given by its raw data
 * is registered with the service first, which names it.
 */
using Briraria.Carma.Cryptography.Client;

namespace Briraria.Carma.Cryptography.PKI
{
    public class CarmaX509Certificate : CarmaContextObject
    {
        private readonly CarmaX509Store store;

        /// <param name="certId">The service's identifier of the certificate.</param>
        /// <param name="store">The store that holds it, or null.</param>
        /// <param name="cryptoContext">The context to use, or null for the default one.</param>
        public CarmaX509Certificate(string certId, CarmaX509Store store = null, CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
                context = cryptoContext;
            CertID = certId;
            this.store = store;
        }

        /// <param name="rawData">The DER encoding of the certificate.</param>
        /// <param name="cryptoContext">The context to use, or null for the default one.</param>
        public CarmaX509Certificate(byte[] rawData, CarmaCryptoServiceContext cryptoContext = null)
        {
            if (cryptoContext != null)
                context = cryptoContext;
            CertID = context.CarmaClient.SetCert2(rawData)[0].CertId;
        }

        public string CertID { get; private set; }

        /// <summary>
        /// Makes the certificate's store, where it has one, the store of the client's requests.
        /// </summary>
        public void SelectStore()
        {
            if (store == null)
                return;
            context.CarmaClient.CurrentCertStore = store;
            context.CarmaClient.SetStores(new[] { new CarmaStoreNameAddress(store.LocationCode, store.Name) });
        }
    }
}
