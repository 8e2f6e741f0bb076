namespace BridaVia.Certificates {
    using System;

    public class CertificateFinder {
        public const int FCM_ISSUERnSERIAL = 0;
        public const int FCM_KEYID = 1;
        public const int FCM_SUBJECT = 2;

        protected CertificateFinder() {
        }

        /// <summary>
        /// Base returns null, meaning not found, for every mode.
        /// </summary>
        public virtual byte[] findCertificate(int fcmMode, byte[] data) {
            // should be overridden
            return null;
        }

        /// <summary>
        /// True when dn at dnOfs, of dnSize bytes, matches dn2; sizes must be equal before any
        /// field is compared.
        /// </summary>
        internal static bool compareToDN(byte[] dn, int dnOfs, int dnSize, byte[] dn2) {
            if (dn == null || dn2 == null || dnSize != dn2.Length) {
                return false;
            }

            // An identical byte run is accepted without parsing.
            if (new Pointer(dn, dnOfs).CompareTo(dn2)) {
                return true;
            }

            // Equality can be more strict here. This is important.
            // Do not exchange dn/dn2 with reference.
            // We will here for every attribute in dn
            // get that field from dn2 and if a field is different
            // then we return false. Also we return false if the
            // fields is missing from dn2.

            Ddec.DerSearchRec r;

            // Walks each element of the set in dn; any element whose OID or value cannot be read
            // makes the result false.
            Ddec.DerFindElementInit(new Pointer(dn, dnOfs),"S", out r);

            while (Ddec.DerFindNextElement(ref r) == Ddec.DERRET_OK) {
                // Get OID.
                string oid = Ddec.TryGetElementOid(r.der, "USD");
                if (oid == null) {
                    return false;
                }

                Pointer val;
                int valLen;

                if (Ddec.DerGetElementPtr(r.der, "USdX", out val, out valLen) != Ddec.DERRET_OK) {
                    return false;
                }

                // The value for the same OID is looked up in dn2; absence or a differing value
                // fails the match.
                byte[] val2 = Ddec.TryGetElementBuf(dn2, "f" + oid + "X");
                if (!val.CompareTo(val2)) {
                    return false;
                }
            }
            return true;
        }
    }
}
