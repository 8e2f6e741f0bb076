/*
 * Adapts a BouncyCastle IDigest to MessageDigestAlg, keeping the OID and parameters only to report
 * them back; all data goes straight to the wrapped digest.
 */
namespace BridaVia.Algorithms {
    using System;
    using Org.BouncyCastle.Crypto;

    /// <summary>
    /// A digest computed by a BouncyCastle digest object.
    /// </summary>
    internal class MessageDigestBC : MessageDigestAlg {
        private string oid;
        private byte[] param;
        private IDigest digest;

        public MessageDigestBC(string oid, byte[] param, IDigest digest) {
            this.oid = oid;
            this.param = param;
            this.digest = digest;
        }

        public override string getOid() {
            return oid;
        }

        public override byte[] getParams() {
            return param;
        }

        public override int getBlockSize() {
            // GetByteLength is the digest's internal block length, not its output size: for
            // SHA-256 it is 64, against a 32-byte result.
            return digest.GetByteLength();
        }

        public override void update(byte[] data) {
            digest.BlockUpdate(data, 0, data.Length);
        }

        public override void update(byte[] data, int ofs, int len) {
            digest.BlockUpdate(data, ofs, len);
        }

        public override byte[] getDigest() {
            // DoFinal also resets the digest for the next message
            byte[] res = new byte[digest.GetDigestSize()];
            // The buffer is sized from GetDigestSize, so it fits whichever algorithm is wrapped.
            digest.DoFinal(res, 0);
            return res;
        }
    }
}
