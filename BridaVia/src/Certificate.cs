/*
 * Parses a DER X.509 certificate once, keeping the full encoding, the TBS part and the raw issuer,
 * subject, public-key and extension elements, and decodes other values on demand from those
 * buffers. The constructor checks the outer structure and the tags of the six fixed TBS fields,
 * and throws CertificateException on a mismatch. Extension getters go through getExtension and
 * findExtension. CertRevocationList also uses findExtension, and it shares parseTime for its
 * update times.
 */
namespace BridaVia {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using BridaVia.Certificates;

    /// <summary>
    /// An X.509 certificate read with Ddec. Also takes the skeleton with empty names and validity
    /// that wraps a bare public key.
    /// </summary>
    public class Certificate {
        private byte[] encoded;
        private byte[] tbs;
        private byte[] serial;
        private byte[] issuer;
        private byte[] subject;
        /// <summary>
        /// MinValue and MaxValue stand for no limit; both stay so when the validity element is
        /// empty, as in a bare-key skeleton.
        /// </summary>
        private DateTime notBefore = DateTime.MinValue;
        private DateTime notAfter = DateTime.MaxValue;
        private byte[] spki;
        private byte[] extensions;

        public Certificate(byte[] der) {
            if (Ddec.DerGetElementBuf(der, "s", out encoded) != Ddec.DERRET_OK
                || Ddec.DerGetElementBuf(encoded, "Ss", out tbs) != Ddec.DERRET_OK
                || Ddec.DerGetElementBuf(encoded, "Sss", out byte[] sigAlg) != Ddec.DERRET_OK
                || Ddec.DerGetElementBuf(encoded, "SssG", out byte[] sig) != Ddec.DERRET_OK) {
                throw new CertificateException("Bad certificate structure");
            }
            List<byte[]> fields = Ddec.DerGetChildren(tbs, "S");
            // The version [0] is optional.
            int i = fields.Count > 0 && fields[0][0] == 0xA0 ? 1 : 0;
            // Fields from i: a serial INTEGER (0x02), then signature algorithm, issuer, validity,
            // subject and public key info, each a SEQUENCE (0x30).
            if (fields.Count < i + 6 || fields[i][0] != 0x02 || fields[i + 1][0] != 0x30
                || fields[i + 2][0] != 0x30 || fields[i + 3][0] != 0x30
                || fields[i + 4][0] != 0x30 || fields[i + 5][0] != 0x30) {
                throw new CertificateException("Bad certificate fields");
            }
            // Keeps only the INTEGER value bytes, which is the form CertRevocationList.isRevoked
            // compares against.
            serial = Ddec.TryGetElementBuf(fields[i], "I");
            issuer = fields[i + 2];
            subject = fields[i + 4];
            spki = fields[i + 5];
            byte[] t;
            // An empty validity sequence leaves both bounds open; a notBefore without a notAfter
            // is rejected.
            if (Ddec.DerGetElementBuf(fields[i + 3], "Sx", out t) == Ddec.DERRET_OK) {
                notBefore = parseTime(t);
                if (Ddec.DerGetElementBuf(fields[i + 3], "Sxx", out t) != Ddec.DERRET_OK) {
                    throw new CertificateException("Bad validity");
                }
                notAfter = parseTime(t);
            }
            for (int k = i + 6; k < fields.Count; k++) {
                // Tag 0xA3 marks the explicitly tagged extensions; if several such fields appear,
                // the last one is kept.
                if (fields[k][0] == 0xA3) {
                    extensions = fields[k];
                }
            }
        }

        /// <summary>
        /// UTCTime or GeneralizedTime element as UTC.
        /// </summary>
        internal static DateTime parseTime(byte[] tlv) {
            byte[] v = Ddec.TryGetElementBuf(tlv, "X");
            // Tag 0x17 is UTCTime and 0x18 GeneralizedTime; any other tag, or an unreadable value,
            // throws.
            if (v == null || (tlv[0] != 0x17 && tlv[0] != 0x18)) {
                throw new CertificateException("Bad time");
            }
            string s = Encoding.ASCII.GetString(v);
            if (tlv[0] == 0x17) {
                int yy;
                if (s.Length < 2 || !int.TryParse(s.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out yy)) {
                    throw new CertificateException("Bad time");
                }
                // UTCTime has a two-digit year: values below 50 get the prefix 20 and all others
                // 19, giving the four-digit year the formats below expect.
                s = (yy < 50 ? "20" : "19") + s;
            }
            int dot = s.IndexOf('.');
            // Fractional seconds are cut at the dot and replaced by Z, which also drops any text
            // after them.
            if (dot > 0) {
                s = s.Substring(0, dot) + "Z";
            }
            DateTime d;
            // Both formats require a trailing Z, so times with a numeric offset fail and throw;
            // the seconds may be left out.
            if (!DateTime.TryParseExact(s, new string[] { "yyyyMMddHHmmss'Z'", "yyyyMMddHHmm'Z'" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) {
                throw new CertificateException("Bad time");
            }
            return d;
        }

        private byte[] getExtension(string oid) {
            return findExtension(extensions, "E3S", oid);
        }

        /// <summary>
        /// The value of the extension with that OID in an explicitly tagged Extensions element
        /// (certificate [3], CRL [0]), or null.
        /// </summary>
        internal static byte[] findExtension(byte[] extensions, string tpl, string oid) {
            Ddec.DerSearchRec r;
            Ddec.DerFindElementInit(extensions, tpl, out r);
            while (Ddec.DerFindNextElement(ref r) == Ddec.DERRET_OK) {
                // Entries with other OIDs are skipped; the first entry with the OID and a readable
                // value is returned.
                if (Ddec.TryGetElementOid(r.der, "SD") != oid) {
                    continue;
                }
                byte[] v;
                // Two templates are tried, so the value is found whether or not an extra element
                // sits before it.
                if (Ddec.DerGetElementBuf(r.der, "SdQ", out v) == Ddec.DERRET_OK
                    || Ddec.DerGetElementBuf(r.der, "SdxQ", out v) == Ddec.DERRET_OK) {
                    return v;
                }
            }
            return null;
        }

        public byte[] getEncoded() {
            return encoded;
        }

        public byte[] getTbs() {
            return tbs;
        }

        public byte[] getSerialNumber() {
            return serial;
        }

        public byte[] getIssuer() {
            return issuer;
        }

        public byte[] getSubject() {
            return subject;
        }

        public DateTime getNotBefore() {
            return notBefore;
        }

        public DateTime getNotAfter() {
            return notAfter;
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

        public byte[] getPublicKeyInfo() {
            return spki;
        }

        public string getPublicKeyAlgOid() {
            return Ddec.TryGetElementOid(new Pointer(spki), "SSD");
        }

        public byte[] getPublicKeyAlgParams() {
            return Ddec.TryGetElementBuf(spki, "SSdx");
        }

        public byte[] getPublicKey() {
            return Ddec.TryGetElementBuf(spki, "SsG");
        }

        public byte[] getSubjectKeyIdentifier() {
            return Ddec.TryGetElementBuf(getExtension("2.5.29.14"), "Q");
        }

        public byte[] getAuthorityKeyIdentifier() {
            return Ddec.TryGetElementBuf(getExtension("2.5.29.35"), "SY0");
        }

        /// <summary>
        /// The URIs of the full names of the distribution points.
        /// </summary>
        public string[] getCrlDistributionPoints() {
            List<string> uris = new List<string>();
            byte[] ext = getExtension("2.5.29.31");
            Ddec.DerSearchRec dp;
            Ddec.DerFindElementInit(ext, "S", out dp);
            while (Ddec.DerFindNextElement(ref dp) == Ddec.DERRET_OK) {
                Ddec.DerSearchRec gn;
                Ddec.DerFindElementInit(dp.der, "SEE", out gn);
                while (Ddec.DerFindNextElement(ref gn) == Ddec.DERRET_OK) {
                    byte[] uri;
                    // Names that the template does not match are skipped; matched bytes are
                    // decoded as ASCII.
                    if (Ddec.DerGetElementBuf(gn.der, "Y6", out uri) == Ddec.DERRET_OK) {
                        uris.Add(Encoding.ASCII.GetString(uri));
                    }
                }
            }
            return uris.ToArray();
        }

        public bool isCA() {
            byte[] ca = Ddec.TryGetElementBuf(getExtension("2.5.29.19"), "Sx");
            // The first element must be a 3-byte BOOLEAN (tag 0x01) with a nonzero value; a
            // missing extension or missing first element gives false.
            return ca != null && ca[0] == 0x01 && ca.Length == 3 && ca[2] != 0;
        }

        /// <summary>
        /// Bit n of the KeyUsage as (1 &lt;&lt; n); -1 when absent.
        /// </summary>
        public int getKeyUsage() {
            byte[] bits = Ddec.TryGetElementBuf(getExtension("2.5.29.15"), "X");
            // A missing extension, or one with no bytes at all, gives -1; a BIT STRING holding
            // only its first byte gives 0.
            if (bits == null || bits.Length < 1) {
                return -1;
            }
            int ku = 0;
            // bits[0] is skipped as the BIT STRING's unused-bits count. Bit n is the n-th bit from
            // the top of the bytes that follow, capped below 31 so the int stays positive.
            // Example: {0x07, 0x80} sets only bit 0, giving 1.
            for (int n = 0; n < (bits.Length - 1) * 8 && n < 31; n++) {
                if ((bits[1 + n / 8] & (0x80 >> (n % 8))) != 0) {
                    ku |= 1 << n;
                }
            }
            return ku;
        }

        public string[] getPolicies() {
            List<string> oids = new List<string>();
            Ddec.DerSearchRec r;
            Ddec.DerFindElementInit(getExtension("2.5.29.32"), "S", out r);
            while (Ddec.DerFindNextElement(ref r) == Ddec.DERRET_OK) {
                // Policy entries whose OID cannot be read are left out.
                string oid = Ddec.TryGetElementOid(r.der, "SD");
                if (oid != null) {
                    oids.Add(oid);
                }
            }
            return oids.ToArray();
        }
    }
}
