// Stand-in for the chip side of ICAO 9303 / BSI TR-03110 access control: PACE (generic mapping, CAN),
// BAC and secure messaging, written with BouncyCastle.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace VirtualIdCard
{
    // Session keys and send sequence counter of one secure messaging session.
    class SecureChannel
    {
        readonly bool aes;
        readonly byte[] kEnc, kMac;
        readonly byte[] ssc;

        public SecureChannel(bool aes, byte[] kEnc, byte[] kMac, byte[] ssc)
        {
            this.aes = aes; this.kEnc = kEnc; this.kMac = kMac; this.ssc = ssc;
        }

        int Bs => aes ? 16 : 8;

        void Increment()
        {
            for (int i = ssc.Length - 1; i >= 0 && ++ssc[i] == 0; i--) { }
        }

        public static byte[] Pad(byte[] data, int bs)
        {
            byte[] r = new byte[(data.Length / bs + 1) * bs];
            Array.Copy(data, r, data.Length);
            r[data.Length] = 0x80;
            return r;
        }

        static byte[] Unpad(byte[] data)
        {
            int i = data.Length - 1;
            while (i > 0 && data[i] == 0) i--;
            if (data[i] != 0x80) throw new InvalidOperationException("bad padding");
            return data.Take(i).ToArray();
        }

        public static byte[] Mac(bool aes, byte[] key, byte[] paddedData)
        {
            IMac mac = aes ? new CMac(new AesEngine(), 64) : new ISO9797Alg3Mac(new DesEngine());
            mac.Init(new KeyParameter(key));
            mac.BlockUpdate(paddedData, 0, paddedData.Length);
            byte[] r = new byte[mac.GetMacSize()];
            mac.DoFinal(r, 0);
            return r;
        }

        public static byte[] Cbc(bool aes, bool encrypt, byte[] key, byte[] iv, byte[] data)
        {
            var c = new CbcBlockCipher(aes ? new AesEngine() : new DesEdeEngine());
            c.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
            byte[] r = new byte[data.Length];
            for (int i = 0; i < data.Length; i += c.GetBlockSize()) c.ProcessBlock(data, i, r, i);
            return r;
        }

        byte[] Iv()
        {
            if (!aes) return new byte[8];
            var e = new AesEngine();
            e.Init(true, new KeyParameter(kEnc));
            byte[] iv = new byte[16];
            e.ProcessBlock(ssc, 0, iv, 0);
            return iv;
        }

        // Unwraps a protected command; null when its MAC is wrong.
        public Apdu Unwrap(Apdu cmd)
        {
            Increment();
            byte[] d = cmd.Data ?? new byte[0];
            byte[] enc = null, mac = null;
            int le = -1, macPos = d.Length;
            for (int p = 0; p < d.Length;)
            {
                int tag = d[p];
                int len = Tlv.ReadLength(d, p + 1, out int hl);
                byte[] v = d.Skip(p + 1 + hl).Take(len).ToArray();
                if (tag == 0x87) enc = v;
                if (tag == 0x97) { le = v.Aggregate(0, (a, b) => (a << 8) | b); if (le == 0) le = 256; }
                if (tag == 0x8E) { mac = v; macPos = p; }
                p += 1 + hl + len;
            }
            byte[] hdr = Pad(new[] { cmd.Cla, cmd.Ins, cmd.P1, cmd.P2 }, Bs);
            byte[] n = Arrays.ConcatenateAll(ssc, hdr, macPos > 0 ? Pad(d.Take(macPos).ToArray(), Bs) : new byte[0]);
            if (mac == null || !Arrays.FixedTimeEquals(Mac(aes, kMac, n), mac)) return null;
            byte[] data = null;
            if (enc != null)
            {
                if (enc.Length < 1 + Bs || enc[0] != 0x01) return null;
                data = Unpad(Cbc(aes, false, kEnc, Iv(), enc.Skip(1).ToArray()));
            }
            return new Apdu { Cla = (byte)(cmd.Cla & 0xF3), Ins = cmd.Ins, P1 = cmd.P1, P2 = cmd.P2, Data = data, Le = le };
        }

        // Protects a response: DO87 (when there is data), DO99 status, DO8E MAC.
        public byte[] Wrap(byte[] data, int sw)
        {
            Increment();
            byte[] body = new byte[0];
            if (data != null && data.Length > 0)
                body = Tlv.Make(0x87, new byte[] { 0x01 }, Cbc(aes, true, kEnc, Iv(), Pad(data, Bs)));
            body = Arrays.Concatenate(body, Tlv.Make(0x99, new[] { (byte)(sw >> 8), (byte)sw }));
            byte[] mac = Mac(aes, kMac, Arrays.Concatenate(ssc, Pad(body, Bs)));
            return Arrays.ConcatenateAll(body, Tlv.Make(0x8E, mac), new[] { (byte)(sw >> 8), (byte)sw });
        }
    }

    // PACE with generic mapping on ECDH, chip side.
    class Pace
    {
        static readonly SecureRandom rnd = new SecureRandom();
        readonly X9ECParameters ec;
        readonly string oid;
        readonly bool aes256;
        readonly byte[] kPi;
        int step;
        BigInteger s, mapKey, ephKey;
        ECPoint gMapped, pcdEph, chipEph;
        byte[] kEnc, kMac;

        public Pace(string oid, int paramId, string password)
        {
            // Only standardized domain parameter id 13 (brainpoolP256r1) is accepted in this stub;
            // BSI TR-03110 also defines others, such as id 12 for NIST P-256, on which this
            // throws.
            if (paramId != 13) throw new ArgumentException("parameter id");
            ec = TeleTrusTNamedCurves.GetByName("brainpoolP256r1");
            this.oid = oid;
            // An OID ending in .3 (the AES-192 variant) gets a 16-byte key from SHA-1 here,
            // whereas TR-03110 derives a 24-byte key with SHA-256 for AES-192.
            aes256 = oid.EndsWith(".4");
            kPi = Kdf(System.Text.Encoding.ASCII.GetBytes(password), 3);
        }

        byte[] Kdf(byte[] secret, byte counter)
        {
            IDigest d = aes256 ? new Sha256Digest() : new Sha1Digest();
            byte[] h = DigestUtilities.DoFinal(d, Arrays.Concatenate(secret, new byte[] { 0, 0, 0, counter }));
            return h.Take(aes256 ? 32 : 16).ToArray();
        }

        BigInteger RandomScalar() => BigIntegers.CreateRandomInRange(BigInteger.One, ec.N.Subtract(BigInteger.One), rnd);

        byte[] Token(ECPoint pk)
        {
            byte[] oidDer = new Org.BouncyCastle.Asn1.DerObjectIdentifier(oid).GetEncoded();
            byte[] body = Tlv.Make(0x7F49, oidDer, Tlv.Make(0x86, pk.GetEncoded(false)));
            return SecureChannel.Mac(true, kMac, body);
        }

        public SecureChannel Channel { get; private set; }

        // One GENERAL AUTHENTICATE step: the content of the 7C object in, the content of the answer out;
        // null when the terminal's token is wrong.
        public byte[] Step(byte[] dyn)
        {
            byte[] v = Tlv.Find(dyn, 0x81 + 2 * (step - 1));
            switch (step++)
            {
                case 0:
                    s = new BigInteger(1, SecureRandom.GetNextBytes(rnd, 16));
                    byte[] nonce = BigIntegers.AsUnsignedByteArray(16, s);
                    return Tlv.Make(0x80, SecureChannel.Cbc(true, true, kPi, new byte[16], nonce));
                case 1:
                    mapKey = RandomScalar();
                    ECPoint h = ec.Curve.DecodePoint(v).Multiply(mapKey);
                    gMapped = ec.G.Multiply(s).Add(h).Normalize();
                    return Tlv.Make(0x82, ec.G.Multiply(mapKey).Normalize().GetEncoded(false));
                case 2:
                    pcdEph = ec.Curve.DecodePoint(v);
                    ephKey = RandomScalar();
                    chipEph = gMapped.Multiply(ephKey).Normalize();
                    byte[] k = pcdEph.Multiply(ephKey).Normalize().AffineXCoord.GetEncoded();
                    kEnc = Kdf(k, 1);
                    kMac = Kdf(k, 2);
                    return Tlv.Make(0x84, chipEph.GetEncoded(false));
                case 3:
                    if (v == null || !Arrays.FixedTimeEquals(Token(chipEph), v)) return null;
                    Channel = new SecureChannel(true, kEnc, kMac, new byte[16]);
                    return Tlv.Make(0x86, Token(pcdEph));
            }
            return null;
        }
    }

    // Basic access control, chip side.
    class Bac
    {
        static readonly SecureRandom rnd = new SecureRandom();
        readonly byte[] kEnc, kMac;
        public byte[] Challenge;

        public Bac(string mrzInfo)
        {
            byte[] seed = Sha1(System.Text.Encoding.ASCII.GetBytes(mrzInfo)).Take(16).ToArray();
            kEnc = Key(seed, 1);
            kMac = Key(seed, 2);
        }

        static byte[] Sha1(byte[] d) => DigestUtilities.DoFinal(new Sha1Digest(), d);
        static byte[] Key(byte[] seed, byte c) => Sha1(Arrays.Concatenate(seed, new byte[] { 0, 0, 0, c })).Take(16).ToArray();

        public byte[] GetChallenge() => Challenge = SecureRandom.GetNextBytes(rnd, 8);

        // EXTERNAL AUTHENTICATE: the terminal's 40 bytes in, the chip's 40 bytes out; null when they do not fit.
        public byte[] Authenticate(byte[] e, out SecureChannel channel)
        {
            channel = null;
            if (Challenge == null || e == null || e.Length != 40) return null;
            byte[] eIfd = e.Take(32).ToArray();
            if (!Arrays.FixedTimeEquals(SecureChannel.Mac(false, kMac, SecureChannel.Pad(eIfd, 8)), e.Skip(32).ToArray())) return null;
            byte[] s = SecureChannel.Cbc(false, false, kEnc, new byte[8], eIfd);
            if (!s.Skip(8).Take(8).SequenceEqual(Challenge)) return null;
            byte[] kIc = SecureRandom.GetNextBytes(rnd, 16);
            byte[] r = Arrays.ConcatenateAll(Challenge, s.Take(8).ToArray(), kIc);
            byte[] eIc = SecureChannel.Cbc(false, true, kEnc, new byte[8], r);
            byte[] seed = new byte[16];
            for (int i = 0; i < 16; i++) seed[i] = (byte)(s[16 + i] ^ kIc[i]);
            byte[] ssc = Arrays.Concatenate(Challenge.Skip(4).ToArray(), s.Skip(4).Take(4).ToArray());
            channel = new SecureChannel(false, Key(seed, 1), Key(seed, 2), ssc);
            Challenge = null;
            return Arrays.Concatenate(eIc, SecureChannel.Mac(false, kMac, SecureChannel.Pad(eIc, 8)));
        }
    }
}
