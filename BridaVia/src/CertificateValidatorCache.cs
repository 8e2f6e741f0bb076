namespace BridaVia.Certificates {
    using System;

    /// <summary>
    /// What the path validator asks for: the trusted and general certificate finders and the
    /// revocation lists with their check status.
    /// </summary>
    public abstract class CertificateValidatorCache {
        private CertificateFinder trusted;
        private CertificateFinder general;

        protected CertificateValidatorCache(CertificateFinder trusted, CertificateFinder general) {
            this.trusted = trusted;
            this.general = general;
        }

        public CertificateFinder getTrustedFinder() {
            return trusted;
        }

        // May be null.
        public CertificateFinder getGeneralFinder() {
            return general;
        }

        public virtual CertRevocationList getCrl(string uri, out int cchs) {
            cchs = 0;
            return null;
        }

        public virtual void setCrlStatus(string uri, int cchs, DateTime upto) {
        }
    }
}
