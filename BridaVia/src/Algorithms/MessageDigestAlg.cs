namespace BridaVia.Algorithms {
    using System;

    /// <summary>
    /// A digest or MAC: data is fed with update, getDigest returns the value and starts over.
    /// </summary>
    public abstract class MessageDigestAlg {
        // padding of the last block for the MACs
        public enum Padding {
            none = 0,
            b80_00 = 1,
            bxx = 7
        }

        public abstract string getOid();

        public abstract byte[] getParams();

        public abstract int getBlockSize();

        public abstract void update(byte[] data);

        public abstract void update(byte[] data, int ofs, int len);

        public abstract byte[] getDigest();
    }
}
