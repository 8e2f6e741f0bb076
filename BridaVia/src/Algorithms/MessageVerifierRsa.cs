/*
 * Verifies RSA PKCS#1 v1.5 signatures by feeding data to BouncyCastle's RsaDigestSigner, which
 * hashes it with the given digest and checks the result against the signature.
 */
namespace BridaVia.Algorithms {
    using System;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Signers;

    /// <summary>
    /// RSA PKCS#1 v1.5 signature check with the key of a certificate.
    /// </summary>
    internal class MessageVerifierRsa : MessageVerifierAlg {
        private RsaDigestSigner signer;

        public MessageVerifierRsa(IDigest digest, ICipherParameters publicKey) {
            signer = new RsaDigestSigner(digest);
            // Init with false puts the signer in verification mode, so only a public key is
            // needed.
            signer.Init(false, publicKey);
        }

        public override void update(byte[] data) {
            signer.BlockUpdate(data, 0, data.Length);
        }

        public override void update(byte[] data, int ofs, int len) {
            signer.BlockUpdate(data, ofs, len);
        }

        public override bool verify(byte[] signature) {
            return signer.VerifySignature(signature);
        }
    }
}
