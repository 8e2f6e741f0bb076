// Stand-in for the PC/SC library's simple reader API (namespace PCSC.Simplified): reader lookup by ATR,
// connect, transactions and APDU exchange, done through pcsc-lite (see PCSC.cs).
using System;
using System.Collections.Generic;
using System.Text;

namespace PCSC.Simplified
{
    public class CommandApdu
    {
        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public int P1P2
        {
            get { return (P1 << 8) | P2; }
            set { P1 = (byte)(value >> 8); P2 = (byte)value; }
        }
        public byte[] Data { get; set; }

        // -1: no Le byte is sent; 0 (or 256) sends 00.
        private int le = -1;
        public int Le
        {
            get { return le; }
            set { le = value; }
        }

        // Short APDU: header, Lc and data when there are data, Le when set.
        internal byte[] ToArray()
        {
            List<byte> b = new List<byte> { CLA, INS, P1, P2 };
            if (Data != null && Data.Length > 0)
            {
                b.Add((byte)Data.Length);
                b.AddRange(Data);
            }
            if (le >= 0)
                b.Add((byte)le);
            return b.ToArray();
        }
    }

    public class Response
    {
        public byte[] data;
        public int SW12;

        // rapdu: data then SW1 SW2; only the first length bytes count.
        public Response(byte[] rapdu, int length, SCardProtocol protocol)
        {
            if (length < 2)
                throw new ArgumentException("response shorter than its status word");
            data = new byte[length - 2];
            Array.Copy(rapdu, 0, data, 0, length - 2);
            SW12 = (rapdu[length - 2] << 8) | rapdu[length - 1];
        }

        public bool Success
        {
            get { return SW12 == 0x9000; }
        }

        public byte[] GetData()
        {
            return data;
        }
    }

    public class SimpleReader
    {
        IntPtr context;
        IntPtr card = IntPtr.Zero;
        IntPtr protocol;

        public SimpleReader()
        {
            WinSCard.check(WinSCard.SCardEstablishContext((IntPtr)WinSCard.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context));
        }

        ~SimpleReader()
        {
            if (card != IntPtr.Zero)
                WinSCard.SCardDisconnect(card, (IntPtr)WinSCard.SCARD_LEAVE_CARD);
            WinSCard.SCardReleaseContext(context);
        }

        static byte[] hex(string s)
        {
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        static byte[] cstr(string s)
        {
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        // All reader names; none when pcscd knows no reader.
        string[] listReaders()
        {
            IntPtr len = IntPtr.Zero;
            IntPtr rc = WinSCard.SCardListReaders(context, null, null, ref len);
            if ((SCardError)unchecked((int)rc.ToInt64()) == SCardError.NoReadersAvailable)
                return new string[0];
            WinSCard.check(rc);
            byte[] buf = new byte[len.ToInt64()];
            rc = WinSCard.SCardListReaders(context, null, buf, ref len);
            if ((SCardError)unchecked((int)rc.ToInt64()) == SCardError.NoReadersAvailable)
                return new string[0];
            WinSCard.check(rc);
            List<string> names = new List<string>();
            foreach (string n in Encoding.UTF8.GetString(buf, 0, (int)len.ToInt64()).Split('\0'))
                if (n.Length > 0)
                    names.Add(n);
            return names.ToArray();
        }

        // The ATR of the card in the reader, or null when no card answers there.
        byte[] readAtr(string reader)
        {
            IntPtr h, proto;
            if (WinSCard.SCardConnect(context, cstr(reader), (IntPtr)SCardShareMode.Shared, (IntPtr)SCardProtocol.Any, out h, out proto) != IntPtr.Zero)
                return null;
            try
            {
                byte[] name = new byte[1024];
                IntPtr nameLen = (IntPtr)name.Length;
                byte[] atr = new byte[33];
                IntPtr atrLen = (IntPtr)atr.Length;
                IntPtr state, p;
                if (WinSCard.SCardStatus(h, name, ref nameLen, out state, out p, atr, ref atrLen) != IntPtr.Zero)
                    return null;
                Array.Resize(ref atr, (int)atrLen.ToInt64());
                return atr;
            }
            finally
            {
                WinSCard.SCardDisconnect(h, (IntPtr)WinSCard.SCARD_LEAVE_CARD);
            }
        }

        // Readers whose card's ATR matches the pattern under the mask, byte by byte over the pattern.
        public string[] GetReadersByATR(string atrHex, string maskHex)
        {
            byte[] pattern = hex(atrHex);
            byte[] mask = hex(maskHex);
            List<string> found = new List<string>();
            foreach (string r in listReaders())
            {
                byte[] atr = readAtr(r);
                if (atr == null || atr.Length < pattern.Length)
                    continue;
                bool match = true;
                for (int i = 0; i < pattern.Length; i++)
                    if ((atr[i] & mask[i]) != (pattern[i] & mask[i]))
                        match = false;
                if (match)
                    found.Add(r);
            }
            return found.ToArray();
        }

        // All readers, or only those holding a card.
        public string[] GetReaders(bool withCardOnly)
        {
            List<string> found = new List<string>();
            foreach (string r in listReaders())
                if (!withCardOnly || readAtr(r) != null)
                    found.Add(r);
            return found.ToArray();
        }

        public void Connect(string reader, SCardShareMode mode)
        {
            if (card != IntPtr.Zero)
                Disconnect();
            WinSCard.check(WinSCard.SCardConnect(context, cstr(reader), (IntPtr)mode, (IntPtr)SCardProtocol.Any, out card, out protocol));
        }

        public void BeginExclusive()
        {
            WinSCard.check(WinSCard.SCardBeginTransaction(card));
        }

        public void EndExclusive()
        {
            WinSCard.check(WinSCard.SCardEndTransaction(card, (IntPtr)WinSCard.SCARD_LEAVE_CARD));
        }

        // Resets the card, so the next session starts from a fresh state.
        public void Disconnect()
        {
            IntPtr h = card;
            card = IntPtr.Zero;
            WinSCard.check(WinSCard.SCardDisconnect(h, (IntPtr)WinSCard.SCARD_RESET_CARD));
        }

        public Response Command(string hexApdu)
        {
            return transmit(hex(hexApdu));
        }

        // Header then Lc from data and the data; no Le.
        public Response Command(string hexHeader, byte[] data)
        {
            byte[] h = hex(hexHeader);
            byte[] apdu = new byte[h.Length + 1 + data.Length];
            Array.Copy(h, apdu, h.Length);
            apdu[h.Length] = (byte)data.Length;
            Array.Copy(data, 0, apdu, h.Length + 1, data.Length);
            return transmit(apdu);
        }

        public Response Transmit(CommandApdu cmd)
        {
            return transmit(cmd.ToArray());
        }

        Response transmit(byte[] apdu)
        {
            WinSCard.SCARD_IO_REQUEST pci = new WinSCard.SCARD_IO_REQUEST
            {
                dwProtocol = protocol,
                cbPciLength = (IntPtr)(2 * IntPtr.Size),
            };
            byte[] rbuf = new byte[65538];
            IntPtr rlen = (IntPtr)rbuf.Length;
            WinSCard.check(WinSCard.SCardTransmit(card, ref pci, apdu, (IntPtr)apdu.Length, IntPtr.Zero, rbuf, ref rlen));
            return new Response(rbuf, (int)rlen.ToInt64(), (SCardProtocol)(int)protocol.ToInt64());
        }
    }
}
