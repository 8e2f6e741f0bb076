/*
 * Runs the host side of a challenge-response handshake with a card and then reads the card's data
 * files. BacEngine derives two keys from the MRZ text, builds the 40-byte reply to the card's
 * challenge, checks the card's answer, and swaps in session keys and an SSC value. Callers must
 * run setMechanism, nextPhase and phase2 in that order on one instance before using the getSecm
 * methods, because each step overwrites fields the next one reads. DataGroups holds raw data-group
 * files by number, saves and loads them as DGnn.ber files, and extracts values from their BER
 * trees by hex tag.
 */
namespace UaIdRLib {
    using System;
    using BridaVia;
    using BridaVia.Algorithms;

    internal class BacEngine {
        /// <summary>
        /// Static, so every BacEngine instance shares one algorithm factory.
        /// </summary>
        private static CryptoAlgorithmFactory algs = new BridaVia2.InternationalAlgFactory2();

        /// <summary>
        /// Holds this side's 8-byte random from nextPhase; phase2 later overwrites its first four
        /// bytes, turning it into the SSC.
        /// </summary>
        private byte[] rndIfd = new byte[8];
        /// <summary>
        /// Holds this side's 16-byte key share from nextPhase; phase2 XORs the card's share into it
        /// to form the session key seed.
        /// </summary>
        private byte[] keyIfd = new byte[16];

        private byte[] secmKeyEnc = null;
        private byte[] secmKeyMac = null;


        /// <summary>
        /// Collects MRZ characters above 0x20 into a 90-slot buffer, so spaces and line breaks are
        /// dropped and unfilled slots stay '\0'. Three 30-column lines fill all 90 slots; two
        /// 44-column lines fill 88. The number, birth date and expiry fields are hashed, and two
        /// keys are derived from the first 16 bytes of that hash.
        /// </summary>
        internal void setMechanism(string mrzLines) {
            System.Text.StringBuilder mrzBuf = new System.Text.StringBuilder(0x5C);
            mrzBuf.Length = 0x5A;
            int j, i;
            for (j = 0, i = 0; j < mrzBuf.Length && i < mrzLines.Length; i++) {
                if (mrzLines[i] > 0x20) {
                    mrzBuf[j++] = mrzLines[i];
                }
            }

            byte[] mrzData = System.Text.Encoding.ASCII.GetBytes(mrzBuf.ToString());

            MessageDigestAlg sha1 = algs.getDigestAlg("1.3.14.3.2.26", null, null);

            if (mrzData[0] == 0x49 || mrzData[0] == 0x54) {  // 'I' 'T'
                // A 0x3C at offset 14 marks an extended number: its first nine characters are at
                // 5, and the rest runs from 15 up to the next 0x3C, at most 15 bytes.
                if (mrzData[14] != 0x3C) {
                    sha1.update(mrzData, 5, 10);
                }
                else {
                    int len;
                    for (len = 0; mrzData[15 + len] != 0x3C && len < 15; len++) ;
                    sha1.update(mrzData, 5, 9);
                    sha1.update(mrzData, 15, len);
                }
                sha1.update(mrzData, 30, 7);
                sha1.update(mrzData, 38, 7);
            }
            else {
                // Other documents use the two-line 44-column layout: number at 44, birth date at
                // 57, expiry at 65, with the extended-number marker at offset 53. An extended
                // number keeps its first nine characters at 44; the rest plus its check digit
                // stand in the optional data at 72.
                if (mrzData[53] != 0x3C) {
                    sha1.update(mrzData, 44, 10);
                }
                else {
                    int len;
                    for (len = 0; mrzData[72 + len] != 0x3C && len < 7; len++) ;
                    sha1.update(mrzData, 44, 9);
                    sha1.update(mrzData, 72, len);
                }
                sha1.update(mrzData, 57, 7);
                sha1.update(mrzData, 65, 7);
            }
            byte[] mrzHash = sha1.getDigest();
            // Counter appended to the hash: 1 gives the encryption key here; it is then raised to
            // 2 for the MAC key.
            byte[] c = { 0, 0, 0, 1 };

            sha1.update(mrzHash, 0, 16);
            sha1.update(c);
            this.secmKeyEnc = sha1.getDigest();

            c[3]++;
            sha1.update(mrzHash, 0, 16);
            sha1.update(c);
            this.secmKeyMac = sha1.getDigest();
        }

        /// <summary>
        /// Returns a cipher keyed with whatever secmKeyEnc currently holds: the MRZ key before
        /// phase2 and the session key after it.
        /// </summary>
        internal ContentEncryptionAlg getSecmCryptAlg() {
            return algs.getEncryptionAlg("0.4.0.127.0.7.2.2.4.2.1", null, this.secmKeyEnc);
        }


        internal MessageDigestAlg getSecmMacAlg() {
            return algs.getMacingAlg("0.4.0.127.0.7.2.2.4.2.1", null, this.secmKeyMac);
        }


        /// <summary>
        /// Returns a copy, so the caller can step its counter without changing the engine's field.
        /// </summary>
        internal byte[] getSecmSSC() {
            return (byte[])this.rndIfd.Clone();
        }


        /// <summary>
        /// Takes the card's 8-byte challenge from iccData[0..8] and draws a fresh random and key
        /// share on every call, so phase2 must follow on the same instance. The result is 40 bytes:
        /// the encrypted 32-byte block followed by the first 8 bytes of its MAC.
        /// </summary>
        internal byte[] nextPhase(byte[] iccData) {
            algs.generateRandom(this.rndIfd);
            algs.generateRandom(this.keyIfd);

            byte[] S = new byte[32];

            Array.Copy(this.rndIfd, 0, S, 0, 8);
            Array.Copy(iccData, 0, S, 8, 8);
            Array.Copy(this.keyIfd, 0, S, 16, 16);

            ContentEncryptionAlg cryptor = algs.getEncryptionAlg("0.4.0.127.0.7.2.2.4.2.1", null, this.secmKeyEnc);
            // Encrypts in place; the MAC below covers the ciphertext, not the plaintext.
            cryptor.encrypt(S, 0, 32, S, 0);
            MessageDigestAlg macer = algs.getMacingAlg("0.4.0.127.0.7.2.2.4.2.1/p1", null, this.secmKeyMac);
            macer.update(S, 0, 32);
            byte[] bacMac = macer.getDigest();

            Array.Resize(ref S, 32 + 8);
            Array.Copy(bacMac, 0, S, 32, 8);

            return S;
        }


        /// <summary>
        /// Expects at least 40 bytes: 32 bytes of ciphertext followed by an 8-byte MAC. Any
        /// mismatch throws ArgumentException. Decryption overwrites the caller's array. Always
        /// returns null; the results live in the updated fields.
        /// </summary>
        internal byte[] phase2(byte[] iccData) {
            MessageDigestAlg macer = algs.getMacingAlg("0.4.0.127.0.7.2.2.4.2.1/p1", null, this.secmKeyMac);
            macer.update(iccData, 0, 32);
            byte[] bacMac = macer.getDigest();

            // The MAC is checked before decrypting, so a reply with a bad MAC is never decrypted.
            if (!new Pointer(iccData, 32).CompareTo(bacMac)) {
                throw new System.ArgumentException();
            }

            ContentEncryptionAlg cryptor = algs.getEncryptionAlg("0.4.0.127.0.7.2.2.4.2.1", null, this.secmKeyEnc);
            cryptor.decrypt(iccData, 0, 32, iccData, 0);

            // After decryption the layout is card random 0..8, echoed host random 8..16, card key
            // share 16..32. The echo must match rndIfd.
            if (!new Pointer(iccData, 8).CompareTo(this.rndIfd)) {
                throw new System.ArgumentException();
            }

            for (int i = 0; i < 16; i++) {
                this.keyIfd[i] ^= iccData[16 + i];
            }

            byte[] dv = { 0, 0, 0, 1 };

            MessageDigestAlg dMd = algs.getDigestAlg("1.3.14.3.2.26", null, null);
            dMd.update(this.keyIfd);
            dMd.update(dv);
            this.secmKeyEnc = dMd.getDigest();
            // Session keys keep only the first 16 bytes of each 20-byte digest.
            Array.Resize(ref this.secmKeyEnc, 16);

            dv[3]++;
            dMd.update(this.keyIfd);
            dMd.update(dv);
            this.secmKeyMac = dMd.getDigest();
            Array.Resize(ref this.secmKeyMac, 16);

            // The SSC is the card random's bytes 4..8 followed by rndIfd's own bytes 4..8, which
            // stay unchanged.
            Array.Copy(iccData, 4, this.rndIfd, 0, 4);

            return null;
        }
    }


    /// <summary>
    /// Indexed by data-group number; setData needs id below maxGroups, and getData returns null for
    /// ids past the end.
    /// </summary>
    internal class DataGroups {
        private byte[][] DG;

        internal DataGroups(int maxGroups) {
            this.DG = new byte[maxGroups][];
        }


        internal void setData(int id, byte[] datafile) {
            this.DG[id] = datafile;
        }


        internal byte[] getData(int id) {
            if (id >= DG.Length) {
                return null;
            }
            return this.DG[id];
        }


        internal void saveToFiles() {
            for (int i = 0; i < this.DG.Length; i++) {
                // File names use a two-digit lowercase hex index, so group 11 becomes DG0b.ber in
                // the working directory.
                string fnd = Convert.ToString(i, 16);
                if (fnd.Length < 2) {
                    fnd = "0" + fnd;
                }
                if (this.DG[i] != null) {
                    using (System.IO.FileStream f = System.IO.File.Create("DG" + fnd + ".ber")) {
                        f.Write(this.DG[i], 0, this.DG[i].Length);
                    }
                }
            }
        }

        internal void loadFromFiles() {
            for (int i = 0; i < this.DG.Length; i++) {
                string fnd = Convert.ToString(i, 16);
                if (fnd.Length < 2) {
                    fnd = "0" + fnd;
                }
                string fn = "DG" + fnd + ".ber";
                // A missing file leaves that slot as it was.
                if (System.IO.File.Exists(fn)) {
                    using (System.IO.FileStream f = System.IO.File.OpenRead(fn)) {
                        byte[] b = new byte[f.Length];
                        f.Read(b, 0, (int)f.Length);
                        this.DG[i] = b;
                    }
                }
            }
        }


        /// <summary>
        /// If the low five bits are all set, the tag takes two bytes: 0x5F 0x26 gives 0x5F26.
        /// Longer tags are not handled.
        /// </summary>
        private int berTag(Pointer p) {
            if ((p.Current & 0x1F) == 0x1F) {
                return ((p.Current << 8) | (p.Get(1) & 0xFF));
            }
            return (p.Current & 0xFF);
        }


        /// <summary>
        /// Tag bytes plus one length byte, plus (l &amp; 7) more for the long form: a one-byte tag
        /// with 0x82 gives a 4-byte header.
        /// </summary>
        private int berHeaderSize(Pointer p) {
            int i = 1;
            if ((p.Current & 0x1F) == 0x1F) {
                i++;
            }

            int l = p.Get(i) & 0xFF;
            if (l < 128) {
                return (i + 1);
            }
            return (i + 1 + (l & 7));
        }


        /// <summary>
        /// Reads short-form lengths and the 0x81 to 0x84 long forms. Any other long form, and a
        /// four-byte value with the top bit set, yields 0.
        /// </summary>
        private int berLen(Pointer p) {
            int i = 1;
            if ((p.Current & 0x1F) == 0x1F) {
                i++;
            }

            int l = p.Get(i) & 0xFF;
            if (l < 128) {
                return l;
            }

            if (l == 0x81) {
                return (p.Get(i + 1) & 0xFF);
            }
            if (l == 0x82) {
                return (((p.Get(i + 1) & 0xFF) << 8) | (p.Get(i + 2) & 0xFF));
            }
            if (l == 0x83) {
                return (((p.Get(i + 1) & 0xFF) << 16) | ((p.Get(i + 2) & 0xFF) << 8) | (p.Get(i + 3) & 0xFF));
            }
            if (l == 0x84) {
                int v = (((p.Get(i + 1) & 0xFF) << 24) | ((p.Get(i + 2) & 0xFF) << 16) | ((p.Get(i + 3) & 0xFF) << 8) | (p.Get(i + 4) & 0xFF));
                return (v < 0) ? 0 : v;
            }

            return 0;
        }


        private int berTotalSize(Pointer p) {
            return (berHeaderSize(p) + berLen(p));
        }


        /// <summary>
        /// Searches inside the element at pp rather than matching pp itself. It walks the direct
        /// children, works on a copy from ClonePos(0), and returns a pointer at the matching
        /// child's tag, or null once the element's end is reached.
        /// </summary>
        private Pointer scanTag(Pointer pp, int tag) {
            Pointer p = pp.ClonePos(0);
            int end = p._pos + this.berTotalSize(p);
            p.Next(this.berHeaderSize(p));

            while (p._pos < end && this.berTag(p) != tag) {
                // Descends into 0xA0 wrappers, so a tag nested in one is still found.
                if (this.berTag(p) == 0xA0) {
                    Pointer x = this.scanTag(p, tag);
                    if (x != null) {
                        p = x;
                        break;
                    }
                }

                // A tag written with a leading 30, such as 0x3004, means: enter a 0x30 child and
                // look there for 0x04. A leading 30 above a two-byte tag works the same way, so
                // 0x305F26 looks for 0x5F26 inside a 0x30 child.
                if (this.berTag(p) == 0x30 && (tag >> 8) == 0x30) {
                    Pointer x = this.scanTag(p, tag & 0xFF);
                    if (x != null) {
                        p = x;
                        break;
                    }
                }

                if (this.berTag(p) == 0x30 && (tag >> 16) == 0x30) {
                    Pointer x = this.scanTag(p, tag & 0xFFFF);
                    if (x != null) {
                        p = x;
                        break;
                    }

                }
                p.Next(this.berTotalSize(p));
            }

            if (p._pos >= end) {
                return null;
            } else {
                return p;
            }
        }


        /// <summary>
        /// tagName is hex text, so "5F26" searches for 0x5F26. Returns null for an empty group, a
        /// missing tag, or a value that runs past the end of the array.
        /// </summary>
        private byte[] getBinary(int dg, string tagName) {
            int tagId = Convert.ToInt32(tagName, 16);
            if (this.DG[dg] == null || this.DG[dg].Length == 0) {
                return null;
            }

            Pointer p = this.scanTag(new Pointer(this.DG[dg]), tagId);
            if (p == null) {
                return null;
            }

            int dataLength = this.berLen(p);
            p.Next(this.berHeaderSize(p));

            if (p._pos < 0 || p._pos > this.DG[dg].Length || dataLength > this.DG[dg].Length - p._pos) {
                return null;
            }

            return p.Copy(dataLength);
        }

        internal string asString(int dg, string tag) {
            byte[] data = this.getBinary(dg, tag);
            if (data == null) {
                return null;
            }
            return System.Text.Encoding.UTF8.GetString(data);
        }

        internal byte[] asBinary(int dg, string tag) {
            return this.getBinary(dg, tag);
        }

        /// <summary>
        /// Finds the first 0x30 element inside the group and reads pairs of 0x04 and 0x5F26
        /// elements, each pair becoming "first;second". Reading stops at the first element out of
        /// sequence or out of bounds. Returns null when no pair was read.
        /// </summary>
        internal string[] asSDList(int dg) {
            if (this.DG[dg] == null || this.DG[dg].Length == 0) {
                return null;
            }

            Pointer p = this.scanTag(new Pointer(this.DG[dg]), 0x30);
            if (p == null) {
                return null;
            }

            int end = p._pos + this.berTotalSize(p);
            p.Next(this.berHeaderSize(p));

            System.Collections.Generic.List<string> sdl = new System.Collections.Generic.List<string>();

            while (p._pos < end) {
                if (this.berTag(p) != 0x04) {
                    break;
                }
                int len = this.berLen(p);
                p.Next(this.berHeaderSize(p));
                if (p._pos > this.DG[dg].Length || len > this.DG[dg].Length - p._pos) {
                    break;
                }
                string sd = System.Text.Encoding.UTF8.GetString(p.Copy(len));
                p.Next(len);

                if (this.berTag(p) != 0x5F26) {
                    break;
                }
                len = this.berLen(p);
                p.Next(this.berHeaderSize(p));
                if (p._pos > this.DG[dg].Length || len > this.DG[dg].Length - p._pos) {
                    break;
                }
                sd = sd + ";" + System.Text.Encoding.UTF8.GetString(p.Copy(len));
                p.Next(len);

                sdl.Add(sd);
            }

            if (sdl.Count == 0) {
                return null;
            } else {
                return sdl.ToArray();
            }
        }
    }


    /// <summary>
    /// Thrown when an exception generated by smartcard operations occurred.
    /// </summary>
    public class IdCardReaderException : System.Exception {
        /// <summary>
        /// Initializes a new instance of the IdCardReaderException class.
        /// </summary>
        public IdCardReaderException() {
        }


        /// <summary>
        /// Initializes a new instance of the IdCardReaderException class, with the specified message.
        /// </summary>
        public IdCardReaderException(string message) : base(message) {
        }
    }
}
