/*
 * Signals a malformed certificate, revocation list or time value.
 */
namespace BridaVia.Certificates {
    public class CertificateException : DsException {
        public CertificateException(string message) : base(message) {
        }
    }
}
