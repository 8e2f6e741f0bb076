/*
 * Builds a constructed cache whose trusted and general certificate stores are directories and
 * whose transport is HTTP through the given proxy settings.
 */
namespace BridaVia.Certificates {
    public class CertificateDirHttpCache : CertificateConstructedCache {
        public CertificateDirHttpCache(string trustedPath, string certPath,
                string proxy, int proxyPort, string proxyUserName, string proxyUserPassword)
        : base(new CertstoreDir(trustedPath), new CertstoreDir(certPath),
                new Transport.HttpTransport(proxy, proxyPort, proxyUserName, proxyUserPassword)) {
        }
    }
}
