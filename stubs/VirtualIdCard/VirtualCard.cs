// Stand-in for an ID card / passport chip (ICAO 9303 LDS, BSI TR-03110 PACE, BAC, secure messaging, active
// authentication, the Ukrainian files 0120-0122) attached to pcscd's virtual reader: the card side of the
// vsmartcard-vpcd socket (127.0.0.1:35963 is reader "Virtual PCD 00 00"), written with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace VirtualIdCard
{
    public partial class VirtualCard
    {
        // contactless ATR: 3B 88 80 01, eight historical bytes, check byte
        static readonly byte[] Atr = { 0x3B, 0x88, 0x80, 0x01, 0x80, 0x4C, 0x55, 0x41, 0x49, 0x44, 0x00, 0x00, 0x00 };
        static readonly byte[] IcaoAid = { 0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01 };

        Dictionary<int, byte[]> files;
        TcpClient client;
        Thread loop;
        readonly ManualResetEventSlim powered = new ManualResetEventSlim();
        static readonly bool trace = Environment.GetEnvironmentVariable("VIRTUALCARD_TRACE") == "1";

        // session state
        int currentFile = -1;
        SecureChannel sm;
        Pace pace;
        Bac bac;

        static VirtualCard()
        {
            byte x = 0;
            for (int i = 1; i < Atr.Length - 1; i++) x ^= Atr[i];
            Atr[Atr.Length - 1] = x;
        }

        // Builds the files and puts the card on the virtual reader; returns once pcscd has powered it.
        public void Insert(int port = 35963)
        {
            if (files == null) files = BuildFiles();
            Reset();
            client = new TcpClient("127.0.0.1", port);
            powered.Reset();
            loop = new Thread(Run) { IsBackground = true };
            loop.Start();
            powered.Wait(5000);
            Thread.Sleep(300);
        }

        // Takes the card off the reader; returns once pcscd can have seen it go.
        public void Remove()
        {
            client?.Close();
            loop?.Join(2000);
            client = null;
            Thread.Sleep(1000);
        }

        void Run()
        {
            try
            {
                NetworkStream ns = client.GetStream();
                byte[] hdr = new byte[2];
                while (true)
                {
                    ns.ReadExactly(hdr, 0, 2);
                    byte[] msg = new byte[(hdr[0] << 8) | hdr[1]];
                    ns.ReadExactly(msg, 0, msg.Length);
                    byte[] answer = null;
                    if (msg.Length == 1)
                    {
                        if (msg[0] == 4) { answer = Atr; powered.Set(); }
                        else Reset();
                    }
                    else answer = Process(msg);
                    if (trace) Console.Error.WriteLine(Convert.ToHexString(msg) + " -> " + (answer == null ? "" : Convert.ToHexString(answer)));
                    if (answer != null)
                        ns.Write(Arrays.Concatenate(new[] { (byte)(answer.Length >> 8), (byte)answer.Length }, answer));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
            {
            }
        }

        void Reset()
        {
            currentFile = -1;
            sm = null;
            pace = null;
            bac = null;
        }

        static byte[] Sw(int sw, byte[] data = null) =>
            Arrays.Concatenate(data ?? new byte[0], new[] { (byte)(sw >> 8), (byte)sw });

        byte[] Process(byte[] raw)
        {
            Apdu cmd;
            try { cmd = Apdu.Parse(raw); }
            catch (Exception) { return Sw(0x6700); }
            if ((cmd.Cla & 0x0C) == 0x0C)
            {
                if (sm == null) return Sw(0x6988);
                SecureChannel ch = sm;
                Apdu plain;
                try { plain = ch.Unwrap(cmd); }
                catch (Exception) { plain = null; }
                if (plain == null) { sm = null; return Sw(0x6988); }
                byte[] res = Execute(plain, out int sw);
                // without DO97 the command has no Le, so no response data comes back (ISO 7816-4)
                if (plain.Le < 0) res = null;
                return ch.Wrap(res, sw);
            }
            // a plain command ends the secure messaging session
            sm = null;
            byte[] r = Execute(cmd, out int sw2);
            return Sw(sw2, r);
        }

        byte[] Execute(Apdu c, out int sw)
        {
            sw = 0x9000;
            try
            {
                switch (c.Ins)
                {
                    case 0xA4: return Select(c, out sw);
                    case 0xB0: return ReadBinary(c, out sw);
                    case 0x22: return MseSetAt(c, out sw);
                    case 0x86: return GeneralAuthenticate(c, out sw);
                    case 0x84:
                        bac = new Bac(MrzInfo());
                        return bac.GetChallenge();
                    case 0x82:
                        byte[] r = bac?.Authenticate(c.Data, out sm);
                        if (r == null) sw = 0x6300;
                        return r;
                    case 0x88: return InternalAuthenticate(c, out sw);
                }
                sw = 0x6D00;
            }
            catch (Exception e)
            {
                if (trace) Console.Error.WriteLine(e);
                sw = 0x6A80;
            }
            return null;
        }

        byte[] Select(Apdu c, out int sw)
        {
            sw = 0x9000;
            if (c.P1 == 0x04)
            {
                if (c.Data == null || !c.Data.SequenceEqual(IcaoAid)) sw = 0x6A82;
                else currentFile = -1;
                return null;
            }
            if (c.Data == null || c.Data.Length != 2) { sw = 0x6A86; return null; }
            int fid = (c.Data[0] << 8) | c.Data[1];
            if (!files.ContainsKey(fid)) { sw = 0x6A82; return null; }
            currentFile = fid;
            return null;
        }

        byte[] ReadBinary(Apdu c, out int sw)
        {
            sw = 0x9000;
            int offset;
            if ((c.P1 & 0x80) != 0)
            {
                int sfi = c.P1 & 0x1F;
                // SFIs 0x10 and 0x1E map to -1 here and answer 6A82, though ICAO 9303 gives DG16
                // and EF.COM the FIDs 0110 and 011E for these SFIs.
                int fid = sfi == 0x1C || sfi == 0x1D ? 0x0100 + sfi : sfi <= 15 ? 0x0100 + sfi : -1;
                if (!files.ContainsKey(fid)) { sw = 0x6A82; return null; }
                currentFile = fid;
                offset = c.P2;
            }
            else offset = (c.P1 << 8) | c.P2;
            if (currentFile < 0) { sw = 0x6986; return null; }
            // everything but EF.CardAccess needs access control first
            if (sm == null && currentFile != 0x011C) { sw = 0x6982; return null; }
            byte[] f = files[currentFile];
            if (offset >= f.Length) { sw = 0x6B00; return null; }
            int n = Math.Min(c.Le < 0 ? 256 : c.Le, f.Length - offset);
            return f.Skip(offset).Take(n).ToArray();
        }

        byte[] MseSetAt(Apdu c, out int sw)
        {
            sw = 0x9000;
            if (Passport) { sw = 0x6D00; return null; }
            if (c.P1 != 0xC1 || c.P2 != 0xA4) { sw = 0x6A86; return null; }
            byte[] oid = Tlv.Find(c.Data, 0x80), pw = Tlv.Find(c.Data, 0x83), pid = Tlv.Find(c.Data, 0x84);
            byte[] own = new Org.BouncyCastle.Asn1.DerObjectIdentifier(PaceOid).GetEncoded().Skip(2).ToArray();
            // Only password reference 2 (CAN) passes here; TR-03110 also defines 1 (MRZ), 3 (PIN)
            // and 4 (PUK), which this stub rejects with 6A80.
            if (oid == null || !oid.SequenceEqual(own) || pw == null || pw.Length != 1 || pw[0] != 2 || pid == null)
            {
                sw = 0x6A80;
                return null;
            }
            pace = new Pace(PaceOid, pid[pid.Length - 1], Can);
            sm = null;
            return null;
        }

        byte[] GeneralAuthenticate(Apdu c, out int sw)
        {
            sw = 0x9000;
            if (pace == null) { sw = 0x6985; return null; }
            // The CLA is not looked at here; in TR-03110 each GENERAL AUTHENTICATE of PACE but the
            // last is sent with the command chaining bit set in CLA.
            byte[] dyn = c.Data != null && c.Data.Length >= 2 && c.Data[0] == 0x7C ? Tlv.Find(c.Data, 0x7C) : null;
            byte[] r = dyn == null ? null : pace.Step(dyn);
            if (r == null)
            {
                pace = null;
                sw = 0x6300;
                return null;
            }
            if (pace.Channel != null) { sm = pace.Channel; pace = null; }
            return Tlv.Make(0x7C, r);
        }

        byte[] InternalAuthenticate(Apdu c, out int sw)
        {
            sw = 0x9000;
            if (sm == null) { sw = 0x6982; return null; }
            if (c.Data == null || c.Data.Length != 8) { sw = 0x6700; return null; }
            var signer = new ECDsaSigner();
            signer.Init(true, new Org.BouncyCastle.Crypto.Parameters.ParametersWithRandom(
                WrongAaKey ? otherAaKey.Private : aaKey.Private, new SecureRandom()));
            var rs = signer.GenerateSignature(DigestUtilities.DoFinal(new Sha1Digest(), c.Data));
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }
    }
}
