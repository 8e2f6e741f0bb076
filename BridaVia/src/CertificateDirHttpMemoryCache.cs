/*
 * Same directory and HTTP setup as CertificateDirHttpCache, but built on the memory cache, so
 * fetched revocation lists are held in maxSlots slots and saved under permanentStorage when it is
 * given.
 */
namespace BridaVia.Certificates {
    public class CertificateDirHttpMemoryCache : CertificateConstructedMemoryCache {
        public CertificateDirHttpMemoryCache(string trustedPath, string certPath,
                                             string proxy, int proxyPort,
                                             string proxyUserName, string proxyUserPassword,
                                             int maxSlots, string permanentStorage)
        : base(new CertstoreDir(trustedPath), new CertstoreDir(certPath),
               new Transport.HttpTransport(proxy, proxyPort, proxyUserName, proxyUserPassword),
               maxSlots, permanentStorage) {
        }
    }
}
