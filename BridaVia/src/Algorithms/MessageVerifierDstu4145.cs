/*
 * Checks DSTU 4145 signatures over a GOST 34.311 hash whose S-box comes from a 64-byte DKE, and
 * decodes DSTU 4145 public keys from a certificate. The update methods feed the digest. verify
 * finishes the hash, splits the signature into r and s, and lets BouncyCastle's Dstu4145Signer
 * check them against the key. InternationalAlgFactory also uses the static helpers: decodeKey
 * builds the curve, point and DKE from the SubjectPublicKeyInfo, getDke keeps only the DKE, and
 * expandSbox turns a DKE into the S-box the GOST digest takes.
 */
namespace BridaVia.Algorithms {
    using System;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.UA;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto.Digests;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Signers;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Math.EC;

    /// <summary>
    /// DSTU 4145 signature check with GOST 34.311 hashing. Signature bytes: r then s, each half the
    /// length, little-endian; also accepted wrapped in an OCTET STRING.
    /// </summary>
    internal class MessageVerifierDstu4145 : MessageVerifierAlg {
        /// <summary>
        /// The two OIDs differ in byte order: under the shorter one, the curve coefficient, base
        /// point and key point are stored little-endian and are reversed before use.
        /// </summary>
        internal const string OID_DSTU4145_LE = "1.2.804.2.1.1.1.1.3.1.1";
        internal const string OID_DSTU4145_BE = "1.2.804.2.1.1.1.1.3.1.1.1";

        private Gost3411Digest digest;
        private ECPublicKeyParameters key;

        public MessageVerifierDstu4145(ECPublicKeyParameters key, byte[] dke) {
            this.key = key;
            digest = new Gost3411Digest(expandSbox(dke));
        }

        public override void update(byte[] data) {
            digest.BlockUpdate(data, 0, data.Length);
        }

        public override void update(byte[] data, int ofs, int len) {
            digest.BlockUpdate(data, ofs, len);
        }

        public override bool verify(byte[] signature) {
            byte[] hash = new byte[digest.GetDigestSize()];
            // The hash is finished before any check on the signature, so the digest is reset even
            // when verify returns false early.
            digest.DoFinal(hash, 0);
            if (signature == null || signature.Length < 2) {
                return false;
            }
            Dstu4145Signer signer = new Dstu4145Signer();
            signer.Init(false, key);
            // a raw value may start like an OCTET STRING by chance, so both readings are tried
            byte[] inner = unwrapOctetString(signature);
            if (inner != null && verifyRaw(signer, hash, inner)) {
                return true;
            }
            return verifyRaw(signer, hash, signature);
        }

        private static bool verifyRaw(Dstu4145Signer signer, byte[] hash, byte[] sig) {
            // Empty or odd lengths cannot split into two equal halves. Example: 64 bytes give r
            // from bytes 0 to 31 and s from bytes 32 to 63, each reversed into an unsigned
            // big-endian number.
            if (sig.Length == 0 || (sig.Length & 1) != 0) {
                return false;
            }
            int half = sig.Length / 2;
            BigInteger r = new BigInteger(1, reversed(sig, 0, half));
            BigInteger s = new BigInteger(1, reversed(sig, half, half));
            return signer.VerifySignature(hash, r, s);
        }

        private static byte[] unwrapOctetString(byte[] sig) {
            // Only a buffer that starts with tag 0x04 and whose DER total size equals its length
            // counts as wrapped; trailing bytes or a short length mean no unwrapping.
            if (sig[0] != 0x04 || Ddec.DerGetTotalSize(sig) != sig.Length) {
                return null;
            }
            byte[] inner;
            if (Ddec.DerGetElementBuf(sig, "Q", out inner) != Ddec.DERRET_OK) {
                return null;
            }
            return inner;
        }

        private static byte[] reversed(byte[] b, int ofs, int len) {
            byte[] res = new byte[len];
            // Copies len bytes backwards, e.g. b = {1, 2, 3} with ofs 0 gives {3, 2, 1}; the
            // source array is left unchanged.
            for (int i = 0; i < len; i++) {
                res[i] = b[ofs + len - 1 - i];
            }
            return res;
        }

        /// <summary>
        /// The 64-byte DKE holds the GOST 28147 S-box in nibbles, high nibble first.
        /// </summary>
        internal static byte[] expandSbox(byte[] dke) {
            byte[] sbox = new byte[128];
            // Each DKE byte becomes two S-box entries, e.g. 0xA9 gives 0x0A then 0x09; dke must
            // hold at least 64 bytes.
            for (int i = 0; i < 64; i++) {
                sbox[i * 2] = (byte)((dke[i] >> 4) & 0x0F);
                sbox[i * 2 + 1] = (byte)(dke[i] & 0x0F);
            }
            return sbox;
        }

        internal static byte[] defaultDke() {
            return Dstu4145Params.GetDefaultDke().GetOctets();
        }

        /// <summary>
        /// The DKE of a DSTU 4145 key, null when the certificate holds another key.
        /// </summary>
        internal static byte[] getDke(Certificate cert) {
            ECPublicKeyParameters key;
            byte[] dke;
            if (!decodeKey(cert, out key, out dke)) {
                return null;
            }
            return dke;
        }

        /// <summary>
        /// Reads a DSTU 4145 SubjectPublicKeyInfo: named curve or explicit binary curve, optional
        /// DKE (the default one when absent), key point in an OCTET STRING.
        /// </summary>
        internal static bool decodeKey(Certificate cert, out ECPublicKeyParameters key, out byte[] dke) {
            key = null;
            dke = null;
            if (cert == null) {
                return false;
            }
            try {
                SubjectPublicKeyInfo spki = SubjectPublicKeyInfo.GetInstance(cert.getPublicKeyInfo());
                string oid = spki.Algorithm.Algorithm.Id;
                bool le = oid == OID_DSTU4145_LE;
                if (!le && oid != OID_DSTU4145_BE) {
                    return false;
                }
                Dstu4145Params dp = Dstu4145Params.GetInstance(spki.Algorithm.Parameters);
                ECDomainParameters domain;
                if (dp.IsNamedCurve) {
                    domain = Dstu4145NamedCurves.GetByOid(dp.NamedCurve);
                    if (domain == null) {
                        return false;
                    }
                }
                else {
                    Dstu4145ECBinary bin = dp.ECBinary;
                    byte[] b = bin.B.GetOctets();
                    byte[] g = bin.BP.GetOctets();
                    if (le) {
                        // Under the little-endian OID, the coefficient b and the encoded base
                        // point are reversed before they are used.
                        b = reversed(b, 0, b.Length);
                        g = reversed(g, 0, g.Length);
                    }
                    Dstu4145BinaryField f = bin.Field;
                    BigInteger n = bin.N.Value;
                    // the curve has about 2^m points: the cofactor is 2^m / n rounded
                    BigInteger h = BigInteger.One.ShiftLeft(f.M).Add(n.ShiftRight(1)).Divide(n);
                    ECCurve curve = new F2mCurve(f.M, f.K, f.J, f.L, bin.A.Value, new BigInteger(1, b), n, h);
                    domain = new ECDomainParameters(curve, Dstu4145PointEncoder.DecodePoint(curve, g), n);
                }
                byte[] q = Asn1OctetString.GetInstance(spki.ParsePublicKey()).GetOctets();
                if (le) {
                    q = reversed(q, 0, q.Length);
                }
                key = new ECPublicKeyParameters(Dstu4145PointEncoder.DecodePoint(domain.Curve, q), domain);
                // A missing DKE falls back to the default one. The result is false for any DKE not
                // 64 bytes long, because expandSbox reads 64 bytes.
                dke = dp.Dke != null ? dp.Dke.GetOctets() : defaultDke();
                return dke.Length == 64;
            }
            catch (Exception) {
                // Any parse or decode exception clears both outputs, so callers get no partial
                // key.
                key = null;
                dke = null;
                return false;
            }
        }
    }
}
