/*
 * Holds certificates in a list, filled from the certificates field of a CMS SignedData and by
 * addCertificate, and answers findCertificate by scanning them in insertion order through matches,
 * which CertstoreDir also uses. The constructor checks the content type and version through Ddec
 * templates before it reads any certificate.
 */
namespace BridaVia.Certificates {
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// The certificates of a CMS SignedData, and any added later, searched in memory.
    /// </summary>
    public class CertstoreCms : CertificateFinder {
        private List<Certificate> certs = new List<Certificate>();

        // cmsOrNull: a ContentInfo with SignedData; null gives an empty store.
        public CertstoreCms(byte[] cmsOrNull) {
            if (cmsOrNull == null) {
                return;
            }
            // SD reads the content type OID of the ContentInfo; SdESI enters the explicit [0] and
            // the SignedData to read its version, which here only confirms the structure.
            if (Ddec.DerGetElementOid(cmsOrNull, "SD", out string oid) != Ddec.DERRET_OK
                || oid != "1.2.840.113549.1.7.2"
                || Ddec.DerGetElementInt(cmsOrNull, "SdESI", out int version) != Ddec.DERRET_OK) {
                throw new CertificateException("Not a CMS SignedData");
            }
            // certificates [0] IMPLICIT follows version, digest algorithms and content.
            Ddec.DerSearchRec r;
            // When the certificates field is absent the init fails and leaves the record empty, so
            // the loop below does not run and the store stays empty.
            Ddec.DerFindElementInit(cmsOrNull, "SdESiusE", out r);
            while (Ddec.DerFindNextElement(ref r) == Ddec.DERRET_OK) {
                // Only SEQUENCE children are taken as certificates; other choices in the
                // certificate set are passed over.
                if (r.der.Current == 0x30) {
                    addCertificate(r.der.Copy(r.size));
                }
            }
        }

        public void addCertificate(byte[] der) {
            certs.Add(new Certificate(der));
        }

        /// <summary>
        /// Returns the first match in insertion order.
        /// </summary>
        public override byte[] findCertificate(int fcmMode, byte[] data) {
            foreach (Certificate c in certs) {
                if (matches(c, fcmMode, data)) {
                    return c.getEncoded();
                }
            }
            return null;
        }

        /// <summary>
        /// A file name CertstoreDir reads back: the subject key id in hex (else the serial) and
        /// ".cer".
        /// </summary>
        public static string makeCachingFilename(Certificate cert) {
            // Example: a key id of 0A FF gives 0AFF.cer.
            byte[] id = cert.getSubjectKeyIdentifier() ?? cert.getSerialNumber();
            StringBuilder sb = new StringBuilder();
            foreach (byte b in id) {
                sb.Append(b.ToString("X2"));
            }
            return sb.Append(".cer").ToString();
        }

        /// <summary>
        /// data depends on fcmMode: a whole IssuerAndSerialNumber TLV, raw subject key id bytes, or
        /// a subject Name. Null data or an unknown mode never matches.
        /// </summary>
        internal static bool matches(Certificate c, int fcmMode, byte[] data) {
            if (data == null) {
                return false;
            }
            switch (fcmMode) {
                case FCM_ISSUERnSERIAL:
                    // Ss gives the issuer Name as a whole element and SsI gives the content of the
                    // serial number.
                    byte[] issuer = Ddec.TryGetElementBuf(data, "Ss");
                    byte[] serial = Ddec.TryGetElementBuf(data, "SsI");
                    byte[] ci = c.getIssuer();
                    byte[] cs = c.getSerialNumber();
                    // Lengths are compared first, so CompareTo only sees arrays of equal size; a
                    // serial missing on either side fails.
                    return serial != null && cs != null && serial.Length == cs.Length
                        && new Pointer(cs).CompareTo(serial)
                        && compareToDN(ci, 0, ci.Length, issuer);
                case FCM_KEYID:
                    byte[] ski = c.getSubjectKeyIdentifier();
                    return ski != null && ski.Length == data.Length && new Pointer(ski).CompareTo(data);
                case FCM_SUBJECT:
                    byte[] subject = c.getSubject();
                    return compareToDN(subject, 0, subject.Length, data);
            }
            return false;
        }
    }
}
