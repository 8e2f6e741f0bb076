/*
 * Parses a CMS SignedData into its embedded content, its certificates in a CertstoreCms, and one
 * CmsSignerInfo per signer, with each signer's certificate looked up at construction. Verification
 * takes two calls in order. verifyBegin fixes the algorithm factory and the bytes to check.
 * verifyAll then runs verifySigner for each signer. That method either verifies the signature over
 * the content directly, or first matches the content digest against the messageDigest signed
 * attribute and then verifies over the attributes.
 */
namespace BridaVia.Certificates {
    using System;
    using System.Collections.Generic;
    using BridaVia.Algorithms;

    /// <summary>
    /// One signer of a CMS SignedData.
    /// </summary>
    public class CmsSignerInfo {
        /// <summary>
        /// The form of sid follows sidMode, because CertstoreCms.matches reads data differently for
        /// each mode.
        /// </summary>
        internal byte[] sid;            // IssuerAndSerialNumber TLV or subject key id bytes
        internal int sidMode;           // CertificateFinder.FCM_ISSUERnSERIAL or FCM_KEYID
        internal string digestOid;
        internal byte[] signedAttrs;    // [0] IMPLICIT SET TLV or null
        internal string signatureOid;
        internal byte[] signatureParams;
        internal byte[] signature;
        internal Certificate cert;

        public Certificate getCertificate() {
            return cert;
        }
    }

    /// <summary>
    /// A CMS SignedData (ContentInfo): its signers, checked with verifyBegin and verifyAll.
    /// </summary>
    public class CmsSigned {
        private const string OID_SIGNED_DATA = "1.2.840.113549.1.7.2";
        private const string OID_MESSAGE_DIGEST = "1.2.840.113549.1.9.4";

        private byte[] content;
        private CertstoreCms certs;
        private List<CmsSignerInfo> signers = new List<CmsSignerInfo>();
        private CryptoAlgorithmFactory algs;
        private byte[] verifyContent;

        public CmsSigned(byte[] contentInfo) {
            string oid;
            if (Ddec.DerGetElementOid(contentInfo, "SD", out oid) != Ddec.DERRET_OK || oid != OID_SIGNED_DATA) {
                throw new DsException("Not a CMS SignedData");
            }
            // SdES skips the ContentInfo OID, enters the explicit [0] and lists the SignedData
            // fields as whole TLVs; the optional [0] certificates and [1] crls between them are
            // not checked.
            List<byte[]> fields = children(contentInfo, "SdES");
            // version, digest algorithms, encapsulated content, [0] certificates, [1] crls, signer infos
            if (fields.Count < 4 || fields[0][0] != 0x02 || fields[1][0] != 0x31 || fields[2][0] != 0x30
                || fields[fields.Count - 1][0] != 0x31) {
                throw new DsException("Bad CMS SignedData fields");
            }
            // Any content type is accepted, as long as its OID decodes.
            if (Ddec.DerGetElementOid(fields[2], "SD", out oid) != Ddec.DERRET_OK) {
                throw new DsException("Bad CMS content");
            }
            // SdEQ reaches the OCTET STRING inside the explicit [0] of the encapsulated content;
            // it is null for detached content, which verifyBegin must then supply.
            content = Ddec.TryGetElementBuf(fields[2], "SdEQ");
            certs = new CertstoreCms(contentInfo);

            foreach (byte[] si in children(fields[fields.Count - 1], "U")) {
                CmsSignerInfo s = parseSignerInfo(si);
                // A signer whose certificate is not in the SignedData keeps a null cert, so it
                // fails verification rather than construction.
                byte[] crt = certs.findCertificate(s.sidMode, s.sid);
                if (crt != null) {
                    s.cert = new Certificate(crt);
                }
                signers.Add(s);
            }
            if (signers.Count == 0) {
                throw new DsException("No CMS signer");
            }
        }

        private static List<byte[]> children(byte[] der, string tpl) {
            List<byte[]> res = Ddec.DerGetChildren(der, tpl);
            if (res == null) {
                throw new DsException("Bad CMS structure");
            }
            return res;
        }

        private static CmsSignerInfo parseSignerInfo(byte[] si) {
            // version, sid, digest algorithm, [0] signed attributes, signature algorithm, signature
            List<byte[]> f = children(si, "S");
            CmsSignerInfo s = new CmsSignerInfo();
            // Index of the digest algorithm, after version and sid; it advances past each optional
            // or consumed field.
            int i = 2;
            if (f.Count < 5 || f[0][0] != 0x02) {
                throw new DsException("Bad CMS signer info");
            }
            // 0x30 is an IssuerAndSerialNumber, kept whole; 0x80 is the [0] subject key id, kept
            // as its content bytes. Any other tag leaves sid null and fails the final check.
            if (f[1][0] == 0x30) {
                s.sid = f[1];
                s.sidMode = CertificateFinder.FCM_ISSUERnSERIAL;
            }
            else if (f[1][0] == 0x80) {
                s.sid = Ddec.TryGetElementBuf(f[1], "Y0");
                s.sidMode = CertificateFinder.FCM_KEYID;
            }
            s.digestOid = Ddec.TryGetElementOid(new Pointer(f[i++]), "SD");
            // The optional signed attributes (0xA0) are kept with their tag for the digest step in
            // verifySigner.
            if (f[i][0] == 0xA0) {
                s.signedAttrs = f[i++];
            }
            // The signature algorithm SEQUENCE and the signature OCTET STRING must both follow;
            // any unsigned attributes after them are ignored.
            if (i + 1 >= f.Count || f[i][0] != 0x30 || f[i + 1][0] != 0x04) {
                throw new DsException("Bad CMS signer info");
            }
            s.signatureOid = Ddec.TryGetElementOid(new Pointer(f[i]), "SD");
            // Sdx is the element after the algorithm OID as a whole TLV, null when the algorithm
            // has no parameters.
            s.signatureParams = Ddec.TryGetElementBuf(f[i++], "Sdx");
            s.signature = Ddec.TryGetElementBuf(f[i], "Q");
            if (s.sid == null || s.digestOid == null || s.signatureOid == null || s.signature == null) {
                throw new DsException("Bad CMS signer info");
            }
            return s;
        }

        /// <summary>
        /// detachedContentOrNull: the signed content when the SignedData does not hold it.
        /// </summary>
        public void verifyBegin(CryptoAlgorithmFactory algs, byte[] detachedContentOrNull) {
            this.algs = algs;
            // Detached content given here takes precedence over embedded content.
            verifyContent = detachedContentOrNull ?? content;
            if (verifyContent == null) {
                throw new DsException("No CMS content");
            }
        }

        /// <summary>
        /// True when every signer's certificate is found and its signature holds.
        /// </summary>
        public bool verifyAll() {
            // algs is set only by verifyBegin, so this enforces the call order.
            if (algs == null) {
                throw new DsException("verifyBegin not called");
            }
            // Stops at the first failing signer, so one bad signer makes the whole result false.
            foreach (CmsSignerInfo s in signers) {
                if (!verifySigner(s)) {
                    return false;
                }
            }
            return true;
        }

        private bool verifySigner(CmsSignerInfo s) {
            if (s.cert == null) {
                return false;
            }
            MessageVerifierAlg v = algs.getVerifierAlg(s.digestOid, null, s.signatureOid, s.signatureParams, s.cert);
            if (v == null) {
                return false;
            }
            if (s.signedAttrs == null) {
                // no attributes: the signature is over the content itself
                v.update(verifyContent);
                return v.verify(s.signature);
            }
            // The content is hashed with the signer's digest algorithm, and the result must equal
            // the messageDigest attribute byte for byte.
            MessageDigestAlg d = algs.getDigestAlg(s.digestOid, null, s.cert);
            if (d == null) {
                return false;
            }
            d.update(verifyContent);
            byte[] digest = d.getDigest();
            byte[] md = null;
            // E enters the [0] and lists each Attribute; SdUQ reads the first value of its SET.
            // When messageDigest occurs more than once, the last one is kept.
            foreach (byte[] attr in children(s.signedAttrs, "E")) {
                if (Ddec.TryGetElementOid(new Pointer(attr), "SD") == OID_MESSAGE_DIGEST) {
                    md = Ddec.TryGetElementBuf(attr, "SdUQ");
                }
            }
            if (md == null || md.Length != digest.Length || !new Pointer(digest).CompareTo(md)) {
                return false;
            }
            // the signature covers the attributes as a DER SET
            byte[] set = (byte[])s.signedAttrs.Clone();
            set[0] = 0x31;
            v.update(set);
            return v.verify(s.signature);
        }

        public CmsSignerInfo getSigner(int i) {
            // An index out of range throws from the list.
            return signers[i];
        }
    }
}
