namespace BridaVia.KeyStores {
    using System;
    using BridaVia.Certificates;
    using BridaVia.Transport;

    public class KeyStoreDAT {
        /// <summary>
        /// Asks the CA service at src (host or host:port) for the certificate with the subject
        /// key id keyId and its chain: POST /services/cmp/ with the key id as a DER OCTET STRING,
        /// the answer is a certificates-only CMS SignedData. Null when nothing usable comes back.
        /// </summary>
        public static CertstoreCms getCertificateChainCMP(UriTransport t, string src, byte[] keyId, bool https) {
            if (t == null || String.IsNullOrEmpty(src) || keyId == null) {
                return null;
            }
            DerEncoder der = new DerEncoder();
            der.addSpecific(0x04, keyId);
            string uri = (https ? "https://" : "http://") + src + "/services/cmp/";
            byte[] answer = t.post(uri, "application/octet-stream", der.getEncoded());
            if (answer == null || answer.Length == 0) {
                return null;
            }
            CertstoreCms store;
            try {
                store = new CertstoreCms(answer);
            }
            catch (DsException) {
                return null;
            }
            if (store.findCertificate(CertificateFinder.FCM_KEYID, keyId) == null) {
                return null;
            }
            return store;
        }
    }
}
