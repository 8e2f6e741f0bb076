/*
 * Parses a DER certificate revocation list into its issuer, update times, revoked serial numbers
 * and extensions, and answers whether a serial is listed. The constructor reads the TBS fields in
 * order, skips optional ones by their tag, and throws CertificateException on any structural
 * mismatch. The getters then read the signature parts from the kept encoding.
 */
namespace BridaVia.Certificates {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An X.509 certificate revocation list read with Ddec.
    /// </summary>
    public class CertRevocationList {
        private byte[] encoded;
        private byte[] tbs;
        private byte[] issuer;
        private DateTime thisUpdate;
        /// <summary>
        /// Stays at MaxValue when the list has no nextUpdate, so such a list never counts as past
        /// its next update.
        /// </summary>
        private DateTime nextUpdate = DateTime.MaxValue;
        private List<byte[]> revoked = new List<byte[]>();
        private byte[] extensions;

        public CertRevocationList(byte[] der) {
            if (Ddec.DerGetElementBuf(der, "s", out encoded) != Ddec.DERRET_OK
                || Ddec.DerGetElementBuf(encoded, "Ss", out tbs) != Ddec.DERRET_OK
                || Ddec.DerGetElementBuf(encoded, "SssG", out byte[] sig) != Ddec.DERRET_OK) {
                throw new CertificateException("Bad revocation list structure");
            }
            List<byte[]> fields = Ddec.DerGetChildren(tbs, "S");
            // The version INTEGER is optional.
            int i = fields.Count > 0 && fields[0][0] == 0x02 ? 1 : 0;
            // i now points past the optional version: signature algorithm at i, issuer at i + 1
            // and thisUpdate at i + 2, which is the least a list must have.
            if (fields.Count < i + 3 || fields[i][0] != 0x30 || fields[i + 1][0] != 0x30) {
                throw new CertificateException("Bad revocation list fields");
            }
            issuer = fields[i + 1];
            thisUpdate = Certificate.parseTime(fields[i + 2]);
            i += 3;
            // Tag 0x17 is UTCTime and 0x18 GeneralizedTime; any other tag means nextUpdate is
            // absent, and the same field is then tried as the revoked list.
            if (i < fields.Count && (fields[i][0] == 0x17 || fields[i][0] == 0x18)) {
                nextUpdate = Certificate.parseTime(fields[i++]);
            }
            if (i < fields.Count && fields[i][0] == 0x30) {
                foreach (byte[] entry in Ddec.DerGetChildren(fields[i++], "S")) {
                    byte[] serial;
                    if (Ddec.DerGetElementBuf(entry, "SI", out serial) != Ddec.DERRET_OK) {
                        throw new CertificateException("Bad revoked entry");
                    }
                    revoked.Add(serial);
                }
            }
            // Tag 0xA0 marks the explicitly tagged extensions; a field with another tag here is
            // ignored.
            if (i < fields.Count && fields[i][0] == 0xA0) {
                extensions = fields[i];
            }
        }

        public byte[] getEncoded() {
            return encoded;
        }

        public byte[] getTbs() {
            return tbs;
        }

        public byte[] getIssuer() {
            return issuer;
        }

        public DateTime getThisUpdate() {
            return thisUpdate;
        }

        public DateTime getNextUpdate() {
            return nextUpdate;
        }

        public string getSignatureAlgOid() {
            return Ddec.TryGetElementOid(new Pointer(encoded), "SsSD");
        }

        public byte[] getSignatureAlgParams() {
            return Ddec.TryGetElementBuf(encoded, "SsSdx");
        }

        public byte[] getSignature() {
            return Ddec.TryGetElementBuf(encoded, "SssG");
        }

        public byte[] getAuthorityKeyIdentifier() {
            return Ddec.TryGetElementBuf(Certificate.findExtension(extensions, "ES", "2.5.29.35"), "SY0");
        }

        /// <summary>
        /// True when the serial (INTEGER value bytes) stands in the list.
        /// </summary>
        public bool isRevoked(byte[] serialValueBytes) {
            foreach (byte[] s in revoked) {
                // An entry matches only when CompareTo succeeds and the lengths are equal; both
                // checks are required.
                if (new Pointer(s).CompareTo(serialValueBytes) && s.Length == serialValueBytes.Length) {
                    return true;
                }
            }
            return false;
        }
    }
}
