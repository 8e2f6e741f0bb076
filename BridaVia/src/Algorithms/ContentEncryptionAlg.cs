namespace BridaVia.Algorithms {
    using System;

    /// <summary>
    /// A symmetric cipher with its key. The first two groups work in place, the last group
    /// writes to a separate buffer and returns the output size.
    /// </summary>
    public abstract class ContentEncryptionAlg {
        public abstract string getOid();

        public abstract byte[] getParams();

        public abstract byte[] getKeyOctets();

        public abstract int getKeySize();

        public abstract void encrypt(byte[] data, int dataPos, int dataSize, out int outSize);

        public abstract void encryptFinal(byte[] data, int dataPos, int dataSize, out int outSize);

        public abstract void decrypt(byte[] data, int dataPos, int dataSize, out int outSize);

        public abstract void decryptFinal(byte[] data, int dataPos, int dataSize, out int outSize);

        public abstract int encrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);

        public abstract int encryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);

        public abstract int decrypt(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);

        public abstract int decryptFinal(byte[] indata, int indataPos, int indataSize, byte[] outdata, int outdataPos);
    }
}
