/*
 * Turns OIDs into BouncyCastle-backed digest and signature-check objects, and returns null for any
 * OID it does not handle, including every MAC and cipher request, which fall through to the base
 * class. The GOST 34.311 digest needs an S-box, so getDigestAlg looks for a DKE in the parameters
 * first, then in a DSTU 4145 key of the certificate, then takes the default, and expands it with
 * MessageVerifierDstu4145. getVerifierAlg passes DSTU 4145 signatures to MessageVerifierDstu4145
 * with the key and DKE decoded from the certificate. It passes RSA signatures to
 * MessageVerifierRsa with a digest chosen from the signature OID.
 */
namespace BridaVia.Algorithms {
    using System;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Digests;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Security;

    /// <summary>
    /// Digests (SHA-1, SHA-2, GOST 34.311) and verifiers (RSA PKCS#1 v1.5, DSTU 4145 with
    /// GOST 34.311); the arithmetic is done by BouncyCastle.
    /// </summary>
    public class InternationalAlgFactory : CryptoAlgorithmFactory {
        private const string OID_GOST34311 = "1.2.804.2.1.1.1.1.2.1";

        /// <summary>
        /// For GOST 34.311 param may give the DKE (64 bytes, raw or as OCTET STRING); else the
        /// DKE of a DSTU key in cert is used, else the default one.
        /// </summary>
        public override MessageDigestAlg getDigestAlg(string oid, byte[] param, Certificate cert) {
            switch (oid) {
                case "1.3.14.3.2.26":
                    return new MessageDigestBC(oid, null, new Sha1Digest());
                case "2.16.840.1.101.3.4.2.4":
                    return new MessageDigestBC(oid, null, new Sha224Digest());
                case "2.16.840.1.101.3.4.2.1":
                    return new MessageDigestBC(oid, null, new Sha256Digest());
                case "2.16.840.1.101.3.4.2.2":
                    return new MessageDigestBC(oid, null, new Sha384Digest());
                case "2.16.840.1.101.3.4.2.3":
                    return new MessageDigestBC(oid, null, new Sha512Digest());
                case OID_GOST34311:
                    byte[] dke = null;
                    // A 66-byte param is read as a DER OCTET STRING: tag 0x04, length byte 64,
                    // then the 64 DKE bytes, which are copied out. A param of any other size
                    // except 64 is ignored.
                    if (param != null && param.Length == 66 && param[0] == 0x04 && param[1] == 64) {
                        dke = new byte[64];
                        Array.Copy(param, 2, dke, 0, 64);
                    }
                    else if (param != null && param.Length == 64) {
                        dke = param;
                    }
                    // Falls back to the certificate's DSTU 4145 key; getDke gives null for a null
                    // certificate or for any other key type.
                    if (dke == null) {
                        dke = MessageVerifierDstu4145.getDke(cert);
                    }
                    if (dke == null) {
                        dke = MessageVerifierDstu4145.defaultDke();
                    }
                    // The param array is kept as given, wrapped or raw, as the parameters this
                    // digest reports.
                    return new MessageDigestBC(oid, param,
                        new Gost3411Digest(MessageVerifierDstu4145.expandSbox(dke)));
            }
            return null;
        }

        public override MessageVerifierAlg getVerifierAlg(string digestOid, byte[] digestParams,
                                                          string sigOid, byte[] sigParams, Certificate cert) {
            if (sigOid == null || cert == null) {
                return null;
            }
            if (sigOid == MessageVerifierDstu4145.OID_DSTU4145_LE
                || sigOid == MessageVerifierDstu4145.OID_DSTU4145_BE) {
                ECPublicKeyParameters ecKey;
                byte[] dke;
                // Fails for a certificate whose key is not DSTU 4145, whose encoding cannot be
                // read, or whose DKE is not 64 bytes.
                if (!MessageVerifierDstu4145.decodeKey(cert, out ecKey, out dke)) {
                    return null;
                }
                return new MessageVerifierDstu4145(ecKey, dke);
            }

            IDigest digest = null;
            switch (sigOid) {
                case "1.2.840.113549.1.1.5":
                    digest = new Sha1Digest();
                    break;
                case "1.2.840.113549.1.1.11":
                    digest = new Sha256Digest();
                    break;
                case "1.2.840.113549.1.1.12":
                    digest = new Sha384Digest();
                    break;
                case "1.2.840.113549.1.1.13":
                    digest = new Sha512Digest();
                    break;
                case "1.2.840.113549.1.1.1":
                    // bare RSA: the digest is named apart
                    switch (digestOid) {
                        case "1.3.14.3.2.26":
                            digest = new Sha1Digest();
                            break;
                        case "2.16.840.1.101.3.4.2.4":
                            digest = new Sha224Digest();
                            break;
                        case "2.16.840.1.101.3.4.2.1":
                            digest = new Sha256Digest();
                            break;
                        case "2.16.840.1.101.3.4.2.2":
                            digest = new Sha384Digest();
                            break;
                        case "2.16.840.1.101.3.4.2.3":
                            digest = new Sha512Digest();
                            break;
                    }
                    // Reached with digest still null when digestOid is null or unlisted, so the
                    // method returns null below.
                    break;
            }
            if (digest == null) {
                return null;
            }
            AsymmetricKeyParameter key;
            try {
                // Any failure to parse the certificate's SubjectPublicKeyInfo gives null instead
                // of an exception.
                key = PublicKeyFactory.CreateKey(cert.getPublicKeyInfo());
            }
            catch (Exception) {
                return null;
            }
            // An RSA signature OID paired with a non-RSA key, such as an EC key, yields no
            // verifier.
            if (!(key is RsaKeyParameters)) {
                return null;
            }
            return new MessageVerifierRsa(digest, key);
        }
    }
}
