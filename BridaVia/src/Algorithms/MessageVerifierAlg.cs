namespace BridaVia.Algorithms {
    using System;

    /// <summary>
    /// Checks a signature with a public key: the signed data is fed with update, then verify.
    /// </summary>
    public abstract class MessageVerifierAlg {
        public abstract void update(byte[] data);

        public abstract void update(byte[] data, int ofs, int len);

        public abstract bool verify(byte[] signature);
    }
}
