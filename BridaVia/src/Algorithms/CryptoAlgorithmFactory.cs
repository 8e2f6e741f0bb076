namespace BridaVia.Algorithms {
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Makes algorithm objects by OID; each get method returns null for an OID it does not know.
    /// </summary>
    public abstract class CryptoAlgorithmFactory {
        // marker passed as param to ask for new random parameters; compared by reference
        public static readonly byte[] GENERATE = new byte[0];

        private static RandomNumberGenerator rng = RandomNumberGenerator.Create();

        public virtual void generateRandom(byte[] buf) {
            lock (rng) {
                rng.GetBytes(buf);
            }
        }

        public virtual MessageDigestAlg getDigestAlg(string oid, byte[] param, Certificate cert) {
            return null;
        }

        public virtual MessageDigestAlg getMacingAlg(string oid, byte[] param, byte[] key) {
            return null;
        }

        public virtual ContentEncryptionAlg getEncryptionAlg(string oid, byte[] param, byte[] key) {
            return null;
        }

        public virtual MessageVerifierAlg getVerifierAlg(string digestOid, byte[] digestParams,
                                                         string sigOid, byte[] sigParams, Certificate cert) {
            return null;
        }
    }
}
