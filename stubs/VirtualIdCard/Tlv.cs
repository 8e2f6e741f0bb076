// Stand-in chip helper: BER-TLV encoding of the card's files and data objects.
using System;
using System.Linq;

namespace VirtualIdCard
{
    static class Tlv
    {
        // Tag (one or two bytes), DER length, the parts one after another.
        public static byte[] Make(int tag, params byte[][] parts)
        {
            byte[] v = parts.SelectMany(p => p).ToArray();
            byte[] t = tag > 0xFF ? new[] { (byte)(tag >> 8), (byte)tag } : new[] { (byte)tag };
            byte[] l = v.Length < 0x80 ? new[] { (byte)v.Length }
                : v.Length < 0x100 ? new byte[] { 0x81, (byte)v.Length }
                : new byte[] { 0x82, (byte)(v.Length >> 8), (byte)v.Length };
            return t.Concat(l).Concat(v).ToArray();
        }

        public static int ReadLength(byte[] d, int p, out int headerLen)
        {
            if (d[p] < 0x80) { headerLen = 1; return d[p]; }
            int n = d[p] & 0x7F, len = 0;
            for (int i = 1; i <= n; i++) len = (len << 8) | d[p + i];
            headerLen = 1 + n;
            return len;
        }

        // The value of the first top-level object with a one-byte tag; null when absent.
        public static byte[] Find(byte[] d, int tag)
        {
            for (int p = 0; d != null && p + 1 < d.Length;)
            {
                int len = ReadLength(d, p + 1, out int hl);
                if (d[p] == tag) return d.Skip(p + 1 + hl).Take(len).ToArray();
                p += 1 + hl + len;
            }
            return null;
        }
    }

    // A command APDU (short form).
    class Apdu
    {
        public byte Cla, Ins, P1, P2;
        public byte[] Data;
        public int Le = -1; // -1: no Le

        public static Apdu Parse(byte[] a)
        {
            var c = new Apdu { Cla = a[0], Ins = a[1], P1 = a[2], P2 = a[3] };
            if (a.Length == 5) c.Le = a[4] == 0 ? 256 : a[4];
            else if (a.Length > 5)
            {
                int lc = a[4];
                c.Data = a.Skip(5).Take(lc).ToArray();
                if (a.Length > 5 + lc) c.Le = a[5 + lc] == 0 ? 256 : a[5 + lc];
            }
            return c;
        }
    }
}
