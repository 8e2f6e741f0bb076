namespace BridaVia.Certificates {
    using BridaVia.Transport;

    /// <summary>
    /// Fetches every revocation list through the transport each time it is asked for; keeps no
    /// status.
    /// </summary>
    public class CertificateConstructedCache : CertificateValidatorCache {
        private UriTransport transport;

        public CertificateConstructedCache(CertificateFinder trusted, CertificateFinder general,
                                           UriTransport transport) : base(trusted, general) {
            this.transport = transport;
        }

        // cchs 0: fetched, not yet checked. Null when there is no transport or the fetch fails.
        public override CertRevocationList getCrl(string uri, out int cchs) {
            cchs = 0;
            if (transport == null) {
                return null;
            }
            byte[] der = transport.get(uri);
            if (der == null) {
                return null;
            }
            try {
                return new CertRevocationList(der);
            }
            catch (CertificateException) {
                return null;
            }
        }
    }
}
