namespace BridaVia.Certificates {
    using System;
    using BridaVia.Algorithms;

    /// <summary>
    /// Builds the path from a certificate to one of the trusted finder and checks signatures,
    /// validity periods, the policy and the revocation lists of the path.
    /// </summary>
    public class CertificatePathValidator {
        // result codes
        public const int VALID = 0;
        public const int ERR_NO_TRUSTED_ISSUER = 1;   // no path to a trusted certificate
        public const int ERR_SIGNATURE = 2;           // a certificate signature does not verify
        public const int ERR_EXPIRED = 3;             // a certificate is not valid at the given time
        public const int ERR_POLICY = 4;              // the policy object refused a certificate
        public const int ERR_POLICY_OID = 5;          // the end certificate lacks the policy OID
        public const int ERR_REVOKED = 6;             // a certificate stands in a revocation list
        public const int ERR_CRL_MISSING = 7;         // a revocation list could not be had
        public const int ERR_CRL_SIGNATURE = 8;       // a revocation list signature does not verify
        public const int ERR_CRL_EXPIRED = 9;         // a revocation list is past its next update

        private const int MAX_PATH = 16;

        private CryptoAlgorithmFactory algs;
        private CertificateValidatorCache cache;

        public CertificatePathValidator(CryptoAlgorithmFactory algs, CertificateValidatorCache cache) {
            this.algs = algs;
            this.cache = cache;
        }

        public bool validate(Certificate c, DateTime at, CertificateValidationPolicy p, out int result) {
            return validate(c, "any", at, p, out result);
        }

        /// <summary>
        /// policyOid "any" accepts any certificate policy, another OID must stand in the policies
        /// of c. p null accepts every certificate.
        /// </summary>
        public bool validate(Certificate c, string policyOid, DateTime at, CertificateValidationPolicy p, out int result) {
            result = validatePath(c, policyOid, at, p);
            return result == VALID;
        }

        private int validatePath(Certificate c, string policyOid, DateTime at, CertificateValidationPolicy p) {
            if (at.Kind == DateTimeKind.Local) {
                at = at.ToUniversalTime();
            }
            if (policyOid != null && policyOid != "any" && Array.IndexOf(c.getPolicies(), policyOid) < 0) {
                return ERR_POLICY_OID;
            }
            CertificateFinder trusted = cache.getTrustedFinder();
            CertificateFinder general = cache.getGeneralFinder();

            Certificate cur = c;
            bool curTrusted = isTrusted(trusted, c);
            for (int depth = 0; ; depth++) {
                if (at < cur.getNotBefore() || at > cur.getNotAfter()) {
                    return ERR_EXPIRED;
                }
                if (p != null && !p.checkCertificate(cur, depth > 0)) {
                    return ERR_POLICY;
                }
                if (curTrusted) {
                    return VALID;
                }
                if (depth >= MAX_PATH) {
                    return ERR_NO_TRUSTED_ISSUER;
                }
                bool issuerTrusted = true;
                Certificate issuer = findIssuer(trusted, cur);
                if (issuer == null) {
                    issuerTrusted = false;
                    issuer = findIssuer(general, cur);
                }
                // a self-signed certificate that is not trusted ends the path too
                if (issuer == null || (!issuerTrusted && sameCertificate(issuer, cur))) {
                    return ERR_NO_TRUSTED_ISSUER;
                }
                if (!verifySignature(cur.getTbs(), cur.getSignatureAlgOid(), cur.getSignatureAlgParams(),
                                     cur.getSignature(), issuer)) {
                    return ERR_SIGNATURE;
                }
                int res = checkRevocation(cur, issuer, at);
                if (res != VALID) {
                    return res;
                }
                cur = issuer;
                curTrusted = issuerTrusted;
            }
        }

        private static bool sameCertificate(Certificate a, Certificate b) {
            byte[] ea = a.getEncoded();
            byte[] eb = b.getEncoded();
            return ea.Length == eb.Length && new Pointer(ea).CompareTo(eb);
        }

        private static bool isTrusted(CertificateFinder trusted, Certificate c) {
            if (trusted == null) {
                return false;
            }
            DerEncoder der = new DerEncoder();
            der.SeqBegin();
            der.addObject(c.getIssuer());
            der.addSpecific(0x02, c.getSerialNumber());
            der.SeqEnd();
            byte[] found = trusted.findCertificate(CertificateFinder.FCM_ISSUERnSERIAL, der.getEncoded());
            return found != null && sameCertificate(new Certificate(found), c);
        }

        /// <summary>
        /// The issuer by authority key id, else by issuer Name; null when the finder has none.
        /// </summary>
        private static Certificate findIssuer(CertificateFinder finder, Certificate c) {
            if (finder == null) {
                return null;
            }
            byte[] aki = c.getAuthorityKeyIdentifier();
            byte[] found;
            if (aki != null) {
                found = finder.findCertificate(CertificateFinder.FCM_KEYID, aki);
            }
            else {
                found = finder.findCertificate(CertificateFinder.FCM_SUBJECT, c.getIssuer());
            }
            return found == null ? null : new Certificate(found);
        }

        private bool verifySignature(byte[] tbs, string sigOid, byte[] sigParams, byte[] sig, Certificate issuer) {
            if (tbs == null || sigOid == null || sig == null) {
                return false;
            }
            try {
                MessageVerifierAlg v = algs.getVerifierAlg(null, null, sigOid, sigParams, issuer);
                if (v == null) {
                    return false;
                }
                v.update(tbs);
                return v.verify(sig);
            }
            catch (Exception) {
                // a key or signature the algorithm cannot read
                return false;
            }
        }

        /// <summary>
        /// A certificate with distribution points passes when one of its lists can be had,
        /// verifies, is current and does not name it.
        /// </summary>
        private int checkRevocation(Certificate cert, Certificate issuer, DateTime at) {
            int res = VALID;
            foreach (string uri in cert.getCrlDistributionPoints()) {
                res = checkCrl(uri, cert, issuer, at);
                if (res == VALID || res == ERR_REVOKED) {
                    return res;
                }
            }
            return res;
        }

        private int checkCrl(string uri, Certificate cert, Certificate issuer, DateTime at) {
            for (int attempt = 0; ; attempt++) {
                int cchs;
                CertRevocationList crl = cache.getCrl(uri, out cchs);
                if (cchs == 7) {   // no revocation check
                    return VALID;
                }
                if (crl == null) {
                    return ERR_CRL_MISSING;
                }
                if (cchs == 0) {   // fetched, not yet checked
                    if (!verifySignature(crl.getTbs(), crl.getSignatureAlgOid(), crl.getSignatureAlgParams(),
                                         crl.getSignature(), issuer)) {
                        return ERR_CRL_SIGNATURE;
                    }
                    cache.setCrlStatus(uri, 1, crl.getNextUpdate());
                }
                if (crl.getNextUpdate() < at) {
                    if (attempt > 0) {
                        return ERR_CRL_EXPIRED;
                    }
                    // stale: the cache fetches it again on the next call
                    cache.setCrlStatus(uri, 2, crl.getNextUpdate());
                    continue;
                }
                return crl.isRevoked(cert.getSerialNumber()) ? ERR_REVOKED : VALID;
            }
        }
    }
}
