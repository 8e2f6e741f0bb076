namespace BridaVia.Certificates {
    using System;

    /// <summary>
    /// Every certificate of the path holds a DSTU 4145 key; every issuing one is a CA with the
    /// keyCertSign usage.
    /// </summary>
    public class UkraineStdPolicy : CertificateValidationPolicy {
        public const int KU_KEYCERTSIGN = 1 << 5;

        public override bool checkCertificate(Certificate cert, bool issuing) {
            string oid = cert.getPublicKeyAlgOid();
            if (oid == null || !oid.StartsWith("1.2.804.")) {
                return false;
            }
            if (issuing) {
                int ku = cert.getKeyUsage();
                if (!cert.isCA() || ku == -1 || (ku & KU_KEYCERTSIGN) == 0) {
                    return false;
                }
            }
            return true;
        }
    }
}
