namespace BridaVia.Certificates {
    using System;

    /// <summary>
    /// Checks each certificate of a path; this base accepts every certificate.
    /// </summary>
    public class CertificateValidationPolicy {
        // issuing: the certificate signs another certificate of the path
        public virtual bool checkCertificate(Certificate cert, bool issuing) {
            return true;
        }
    }
}
