/*
 * Reads an electronic identity document through a PC/SC contactless reader, authenticates with
 * PACE or BAC, reads its files under ICAO secure messaging, validates them and exposes the
 * holder's data. connect() finds a reader whose card answers either the card-access file or the
 * travel-document application, and leaves it connected. collectData() then authenticates, reads
 * files through readDataGroup and smCommand, releases the reader, checks the MRZ format and runs
 * SodEngine validation, after which the getters parse the stored DataGroups and MRZ. The cipher,
 * MAC and counter fields are set by authentication and advanced by every smCommand. Failures throw
 * IdCardReaderException, with a code from getLastErrorCode().
 */
using PCSC;
using System;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using PCSC.Simplified;

namespace UaIdRLib
{
    public class IdCardReader
    {
        /// <summary>
        /// Collect-mode bits are combined with OR and tested as masks in collectData; CM_PHOTOSIG
        /// equals CM_PHOTO | CM_SIGNATURE, and only CM_DEBUG on its own makes collectData load from
        /// files instead of a card.
        /// </summary>
        public const int CM_BASIC = 0x0001; // Collect Mode - BASIC
        public const int CM_PHOTO = 0x0002; // Collect Mode - including photo
        public const int CM_SIGNATURE = 0x0004; // Collect Mode - including signature
        public const int CM_PHOTOSIG = 0x0006; // Collect Mode - including photo + signature
        public const int CM_DSA = 0x0008; // Collect Mode - collect DSA block
        public const int CM_UAEXT1 = 0x0010; // Collect Mode - including Ukranian DG-32,33 and 34
        public const int CM_DEBUG = 0x1000; // Collect Mode - load from file(s) for DEBUG
        /// <summary>
        /// Tested as (collectMode &amp; 0xFF) == 0xFF, so every low collect bit must be set; that
        /// path reads files 1 to 46 and skips those that fail.
        /// </summary>
        public const int CM_EXTENDED = 0xFF; // Collect Mode - FUL DG collection (with CM_DSA)

        /// <summary>
        /// Compared numerically in collectData: any mode above VM_MANUAL reads and validates the
        /// security object, modes above VM_BASIC also run active authentication, and only VM_FULL
        /// runs ValidateUaExt.
        /// </summary>
        public const int VM_MANUAL = 0x0100; // Validation Mode - manual without validation
        public const int VM_BASIC = 0x0200; // Validation Mode -  ICAO ECDSA sign only
        public const int VM_FULLwoUA = 0x0280; // Validation Mode - skip UaExt
        public const int VM_FULL = 0x0300; // Validation Mode - full ICAO + UaExt

        /// <summary>
        /// Values kept in lastErrorCode; collectData presets ER_CONNECTION_LOST, so a failure that
        /// sets nothing more specific reports that code.
        /// </summary>
        public const int ER_OK = 0;
        public const int ER_NO_READERS = 10;
        public const int ER_NO_CARD = 11;
        public const int ER_NO_HIGHSPEED = 12;
        public const int ER_UNSUPPORTED_CARD = 13;
        public const int ER_UNSUPPORTED_ID = 14;
        public const int ER_CONNECTION_LOST = 15;

        public const int ER_INCORRECT_CAN = 16;
        public const int ER_INCORRECT_MRZ = 17;

        public const int ER_AUTH_GENARAL = 20;
        public const int ER_VALIDATION_DATA = 21;
        public const int ER_VALIDATION_ICAO = 22;
        public const int ER_VALIDATION_UA = 23;

        public const int ER_VALIDATION_CLONE = 24;


        const int MAX_READBINARY = 222;

        /// <summary>
        /// Chosen in collectData from the password length; smCommand also uses it to decide whether
        /// the encrypted counter seeds the cipher chain.
        /// </summary>
        const int CONNECT_PACE = 0;
        const int CONNECT_BAC = 1;

        SimpleReader rdr = null;

        PaceEngine pace = null;
        BacEngine bac = null;

        /// <summary>
        /// Secure-messaging state created by the authentication step of collectData and used by
        /// every smCommand; ssc is the send sequence counter, bumped once for each command and once
        /// for each reply.
        /// </summary>
        ContentEncryptionAlg encAlg = null, decAlg = null;
        MessageDigestAlg macAlg = null;
        byte[] ssc = null;

        int progressStage = 0;
        int connectMode = CONNECT_PACE;
        /// <summary>
        /// Only bit 0 is read here: when set, connect keeps only readers that pass filterHighspeed.
        /// </summary>
        int highspeedFlags = 0;

        /// <summary>
        /// Filled by collectData and read by every getter, so the getters need a completed
        /// collectData first.
        /// </summary>
        DataGroups idDatas = null;
        /// <summary>
        /// Passed to SodEngine through SetTrusted and AddTrusted; signedByList is set only after
        /// all validation checks pass.
        /// </summary>
        byte[][] trustedList = null;
        byte[][] trustedListExt = null;
        byte[][] signedByList = null;
        bool testCertsAllowed = false;
        SodParams sodParams = null;

        /// <summary>
        /// 'P' for the passport MRZ layout or 'I' for the ID-card layout ('T' is mapped to 'I');
        /// set by recognizeFormat and used to pick MRZ offsets in the getters.
        /// </summary>
        char docFormat;
        string mrzName = null;

        int lastErrorCode = ER_OK;

        /// <summary>
        /// Checks only the status and leaves lastErrorCode alone, so a code set just before the
        /// call is the one reported.
        /// </summary>
        private void cc(Response response) // throw if response.Success false
        {
            if (!response.Success)
            {
                throw new IdCardReaderException();
            }
        }

        /// <summary>
        /// Also demands an exact data length, e.g. 4 for the header read in paceStart or 40 for the
        /// BAC reply.
        /// </summary>
        private void cc(Response response, int mustSize) // throw if response.Success false or size not match
        {
            if (!response.Success)
            {
                throw new IdCardReaderException();
            }
            if (response.data.Length != mustSize)
            {
                throw new IdCardReaderException();
            }
        }

        /// <summary>
        /// Stores the code before throwing, so getLastErrorCode reports it to the caller of
        /// collectData.
        /// </summary>
        void raiseVError(int er)
        {
            lastErrorCode = er;
            var message = "Validation Error #" + lastErrorCode;
            throw new IdCardReaderException(message);
        }

        /// <summary>
        /// Appends the key identifier as uppercase hex, e.g. code 22 with {0x0A, 0xFF} gives
        /// "Validation Error #22, 0AFF".
        /// </summary>
        void raiseVError(int er, byte[] kid)
        {
            lastErrorCode = er;
            var message = "Validation Error #" + lastErrorCode;
            if (kid != null)
            {
                message += ", ";
                for (int i = 0; i < kid.Length; i++)
                {
                    message += kid[i].ToString("X2");
                }
            }
            throw new IdCardReaderException(message);
        }

        /// <summary>
        /// Writes a one-byte tag; data under 128 bytes gets a single length byte, longer data gets
        /// 0x81 plus one length byte, e.g. 200 bytes become 87 81 C8 followed by the data, 203
        /// bytes in all.
        /// </summary>
        byte[]  tlvIncase(uint tag, byte[] data) // TLV incapsulation (crop to 256b if needed)
        {
            int dataLen = data.Length;
            byte[] tlv = null;
            if (dataLen < 128)
            {
                tlv = new byte[dataLen + 2];
                Array.Copy(data, 0, tlv, 2, dataLen);
                tlv[0] = (byte)tag;
                tlv[1] = (byte)dataLen;
            }
            else
            {
                tlv = new byte[dataLen + 3];
                Array.Copy(data, 0, tlv, 3, dataLen);
                tlv[0] = (byte)tag;
                tlv[1] = 0x81;
                tlv[2] = (byte)dataLen;
            }
            return tlv;
        }

        /// <summary>
        /// Walks the top-level elements one after another and returns the value of the first whose
        /// leading byte equals the tag and that Ddec decodes; returns null when none matches, which
        /// smCommand uses to notice a missing DO87.
        /// </summary>
        byte[] tlvExtract(uint tag, byte[] data) // TLV extraction
        {
            Pointer ptr = new Pointer(data);
            while (ptr._pos < data.Length)
            {
                byte[] element;
                int tlvSize = Ddec.DerGetTotalSize(ptr);
                if (ptr.Current == tag)
                {
                    int err = Ddec.DerGetElementBuf(ptr, "X", out element);
                    if (err == Ddec.DERRET_OK)
                    {
                        return element;
                    }
                }
                ptr.Next(tlvSize);
            }
            return null;
        }

        /// <summary>
        /// Reads EF.CardAccess to build the PaceEngine, sends MSE:Set AT with the chosen password
        /// type, then runs General Authenticate steps until the engine reports the protocol
        /// finished.
        /// </summary>
        void paceStart(string password)
        {
            Response rs = rdr.Command("00A4020C02011C"); // select "EF.Card_Access"
            if (rs.SW12 == 0x6A82) lastErrorCode = ER_UNSUPPORTED_ID;
            cc(rs);

            // Four bytes hold the tag and length, which give the file's total DER size; the next
            // read fetches exactly that many bytes.
            rs = rdr.Command("00B0000004"); // read header
            if (rs.SW12 == 0x6982) lastErrorCode = ER_UNSUPPORTED_ID;
            cc(rs, 4);
            int secInfSize = Ddec.DerGetTotalSize(rs.GetData());

            string cmd = "00B00000" + Convert.ToString(secInfSize, 16);
            rs = rdr.Command(cmd);
            cc(rs, secInfSize);

            pace = new PaceEngine(rs.data);
            int mechanism = PaceEngine.MODE_CAN; // password reference 02, the CAN
            // A 4-character password is taken as a PIN. Anything else, such as the six-digit CAN,
            // is used as the CAN.
            if (password.Length == 4)
            {
                mechanism = PaceEngine.MODE_PIN1;
            }
            byte[] data = pace.setMechanism(mechanism, password);
            // MSE:Set AT (INS 22, P1P2 C1A4) carries the mechanism data the engine built for the
            // password.
            cc(rdr.Command("0022C1A4", data));

            // The first step sends an empty 7C object; each reply's 7C contents go to nextPhase,
            // whose return is the next step's data, and null ends the loop.
            data = new byte[0];
            while (data != null)
            {
                CommandApdu cmd2 = new CommandApdu()
                {
                    CLA = 0x10,
                    INS = 0x86,
                    P1P2 = 0,
                };
                // CLA 0x10 marks command chaining on every step but the last, which goes out with
                // CLA 0.
                if (pace.isLastPhase())
                {
                    cmd2.CLA = 0;
                }
                cmd2.Data = tlvIncase(0x7c, data);
                cmd2.Le = 0;
                rs = rdr.Transmit(cmd2);
                // Only a failure on the final step is reported as a wrong CAN; earlier failures
                // keep the preset code.
                if ((rs.SW12 != 0x9000)&&(pace.isLastPhase())) lastErrorCode = ER_INCORRECT_CAN;
                cc(rs);

                // The reply must be a single 7C object whose short-form length covers the rest,
                // e.g. 7C 0A followed by exactly 10 bytes.
                if (rs.data.Length < 2 || rs.data[0] != 0x7c ||
                    rs.data[1] != rs.data.Length - 2)
                {
                    throw new IdCardReaderException();
                }
                data = tlvExtract(0x7c, rs.data);
                data = pace.nextPhase(data);
                onProgress(progressStage++);
            }
        }

        /// <summary>
        /// Gets an 8-byte challenge, lets BacEngine build the EXTERNAL AUTHENTICATE data, and
        /// passes the card's 40-byte reply to phase2; collectData then takes the session algorithms
        /// and counter from the engine.
        /// </summary>
        void bacStart(string password)
        {
            Response rs = null;
            bac = new BacEngine();
            bac.setMechanism(password);

            rs = rdr.Command("0084000008"); // получить случайные данные с NFC-ридера
            cc(rs, 8);
            byte[] cmdData = bac.nextPhase(rs.data);

            rs = rdr.Transmit(new CommandApdu()
            {
                CLA = 0x00,
                INS = 0x82,
                P1P2 = 0x0000,
                Data = cmdData,
                Le = 0x28
            });
            // Any status other than 9000 is recorded as a wrong MRZ key before cc throws.
            if (rs.SW12 != 0x9000)
            {
                lastErrorCode = ER_INCORRECT_MRZ;
            }
            cc(rs, 40);
            bac.phase2(rs.data);
        }

        /// <summary>
        /// Treats the last three bytes as a big-endian 24-bit counter and adds one; a carry out of
        /// them is dropped, e.g. ..05 FF FF FF becomes ..05 00 00 00 with higher bytes unchanged.
        /// </summary>
        void incrementSSC()
        {
            uint ssci = (((uint)(ssc[ssc.Length - 3]) << 16)|((uint)(ssc[ssc.Length-2])<<8)|(uint)(ssc[ssc.Length-1]))+1;
            ssc[ssc.Length - 3] = (byte)(ssci >> 16);
            ssc[ssc.Length - 2] = (byte)(ssci >> 8);
            ssc[ssc.Length - 1] = (byte)(ssci);
        }

        /// <summary>
        /// Wraps a plain APDU in secure messaging: pads and encrypts the data into DO87, adds DO97
        /// with Le, MACs counter, header and objects into DO8E, sends, then checks the reply MAC,
        /// decrypts its DO87 and returns the plaintext followed by the DO99 status bytes.
        /// </summary>
        Response smCommand(CommandApdu cmd)
        {
            byte[] cmdData = null;
            byte[] enc = new byte[ssc.Length];
            incrementSSC();
            if (cmd.Data == null)
            {
                // Without data only DO97 with Le is sent, unencrypted.
                cmdData = new byte[] { 0x97, 0x01, (byte)cmd.Le };
            }
            else
            {
                // Length is the indicator byte plus the data padded up to a whole number of blocks
                // with at least one pad byte, which needs a power-of-two block. Block 16, 2 data
                // bytes: (2+16)&~15 = 16, so 17 bytes: 01, data, 80, 13 zeros; 16 data bytes give
                // 33 with a full pad block.
                cmdData = new byte[1 + ((cmd.Data.Length + ssc.Length) & ~(ssc.Length - 1))];
                cmdData[0] = 0x01;
                Array.Copy(cmd.Data, 0, cmdData, 1, cmd.Data.Length);
                cmdData[1 + cmd.Data.Length] = 0x80;
                // AES secure messaging uses the encrypted counter as IV, so in PACE mode the
                // counter goes through the cipher ahead of the data; BAC goes straight to the
                // data.
                if (connectMode == CONNECT_PACE)
                {
                    encAlg.encrypt(ssc, 0, ssc.Length, enc, 0);
                }
                // Encrypts in place from offset 1, so the 01 indicator stays in clear.
                encAlg.encryptFinal(cmdData, 1, cmdData.Length - 1, cmdData, 1);
                cmdData = tlvIncase(0x87, cmdData);
                // A command that expects response data also carries its Le, protected as DO97.
                if (cmd.Le >= 0)
                {
                    Array.Resize(ref cmdData, cmdData.Length + 3);
                    Array.Copy(new byte[] { 0x97, 0x01, (byte)cmd.Le }, 0, cmdData, cmdData.Length - 3, 3);
                }
            }

            // A full block holding CLA with the 0x0C secure-messaging bits, INS, P1, P2, then 80
            // and zeros: the padded header that the MAC covers.
            byte[] hdr = new byte[ssc.Length];
            hdr[0] = (byte)(cmd.CLA | 0x0C);
            hdr[1] = cmd.INS;
            hdr[2] = cmd.P1;
            hdr[3] = cmd.P2;
            hdr[4] = 0x80;
            // Pads so the objects end on a block boundary. Block 16 with 22 bytes of objects:
            // (-23)&15 = 9, so 10 pad bytes and 32 in total.
            byte[] toSign = new byte[1 + ((-cmdData.Length - 1) & (ssc.Length - 1))];
            toSign[0] = 0x80;
            macAlg.update(ssc);
            macAlg.update(hdr);
            macAlg.update(cmdData);
            macAlg.update(toSign);
            byte[] cs = tlvIncase(0x8e, macAlg.getDigest());

            Array.Resize(ref cmdData, cmdData.Length + cs.Length);
            Array.Copy(cs, 0, cmdData, cmdData.Length - cs.Length, cs.Length);

            // The protected APDU keeps the new header and asks with Le 0 for all response data.
            cmd = new CommandApdu()
            {
                CLA     = hdr[0],
                INS     = hdr[1],
                P1      = hdr[2],
                P2      = hdr[3],
                Data    = cmdData,
                Le      = 0,
            };

            Response rs = rdr.Transmit(cmd);
            incrementSSC();

            // The reply must be longer than the trailing 10 bytes, which are taken as the 8E
            // object holding the MAC.
            if (rs.data == null || rs.data.Length < 10+2+2)
            {
                throw new IdCardReaderException();
            }
            // The reply MAC covers the new counter, every reply byte before the trailing 10, and
            // padding to a block boundary.
            toSign = new byte[1 + ((-(rs.data.Length-10+1)) & (ssc.Length - 1))];
            toSign[0] = 0x80;
            macAlg.update(ssc);
            macAlg.update(rs.data,0,rs.data.Length-10);
            macAlg.update(toSign);
            cs = tlvIncase(0x8e, macAlg.getDigest());
            // The recomputed 8E object must equal the reply's tail byte for byte; any difference
            // throws.
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i] != rs.data[rs.data.Length - cs.Length + i])
                {
                    throw new IdCardReaderException();
                }
            }

            // A reply without DO87 carries only status, returned as a Response built from the DO99
            // value.
            cmdData = tlvExtract(0x87, rs.data);
            if (cmdData == null)
            {
                cmdData = tlvExtract(0x99, rs.data);
                return new Response(cmdData, 2, SCardProtocol.Any);
            }

            // DO87 must be the indicator byte plus whole blocks.
            if (cmdData.Length % ssc.Length != 1)
            {
                throw new IdCardReaderException();
            }

            // In PACE mode the encrypted counter passes through the decryptor ahead of the
            // ciphertext, so it serves as the AES IV for the reply.
            encAlg.encryptFinal(ssc, 0, ssc.Length, enc, 0);
            if (connectMode == CONNECT_PACE)
            {
                decAlg.decrypt(enc, 0, enc.Length, enc, 0);
            }
            decAlg.decryptFinal(cmdData, 1, cmdData.Length - 1, cmdData, 1);

            // Padding is removed by scanning back over zeros to the 80. Example: indicator, 5
            // data, 80, 10 zeros gives post80 = 6 and a 7-byte result of 5 data plus 2 status
            // bytes.
            int post80 = cmdData.Length - 1;
            while (post80 > 1 && cmdData[post80] == 0) {post80--;}
            byte[] realData = new byte[post80 - 1 + 2];
            Array.Copy(cmdData, 1, realData, 0, post80 - 1);
            // The DO99 status bytes are appended so the Response reports the card's status.
            cmdData = tlvExtract(0x99, rs.data);
            Array.Copy(cmdData, 0, realData, post80-1, 2);

            return new Response(realData, realData.Length, SCardProtocol.Any);
        }

        /// <summary>
        /// Reads a 5-byte header to learn the element size, then reads the element in chunks;
        /// onProgress fires on every call, including ones that return an empty array after a failed
        /// first read.
        /// </summary>
        byte[] readDataGroup(int dgID) // выбирает требуемый файл и считывает его содержимое
        {
            Response rs = null;
            int position = 0;
            byte[] fileData = new byte[0];
            do
            {
                if (position == 0)
                {
                    // Files up to 31 use READ BINARY with a short file identifier in P1 (bit 0x80
                    // set), which selects the file and reads from offset 0; file 11 gives P1 0x8B.
                    if (dgID <= 31)
                    {
                        rs = smCommand(new CommandApdu()
                        {
                            CLA     = 0x00,
                            INS     = 0xB0,
                            P1      = (byte)(0x80 | dgID),
                            P2      = 0x00,
                            Le      = 5,
                        });
                    }
                    else // >31
                    {
                        // Higher numbers need an explicit SELECT of file 01xx under secure
                        // messaging before reading.
                        rs = smCommand(new CommandApdu()
                        {
                            CLA = 0x00,
                            INS = 0xa4,
                            P1P2 = 0x020C,
                            Data = new byte[]
                            {
                                0x01,
                                (byte)dgID,
                            },
                        });
                        // A failed select leaves fileData empty, which is what the caller
                        // receives.
                        if (!rs.Success) break;

                        rs = smCommand(new CommandApdu()
                        {
                            CLA = 0x00,
                            INS = 0xB0,
                            P1P2 = position, // offset
                            Le = 5,
                        });
                    }
                }
                else
                {
                    rs = smCommand(new CommandApdu()
                    {
                        CLA = 0x00,
                        INS = 0xB0,
                        P1P2 = position, // offset
                        Le = 5,
                    });
                }
                Log(0xb1, rs);
                if (!rs.Success) break;

                int tlvSize;
                // 0x7F starts a two-byte tag, so the size is taken from the second byte and one is
                // added for the first.
                if (rs.data[0] != 0x7f)
                {
                    tlvSize = Ddec.DerGetTotalSize(rs.data);
                }
                else
                {
                    tlvSize = 1 + Ddec.DerGetTotalSize(new Pointer(rs.data, 1));
                }

                fileData = new byte[tlvSize];
                int read = 0;
                while (read < tlvSize)
                {
                    // Chunks are at most 223 bytes; a 500-byte element is read as 223, 223 and 54
                    // bytes at offsets position, +223 and +446.
                    int toread = tlvSize - read; if (toread > 223) toread = 223;
                    int offset = position + read;
                    rs = smCommand(new CommandApdu()
                    {
                        CLA = 0x00,
                        INS = 0xB0,
                        P1 = (byte)(offset >> 8),
                        P2 = (byte)(offset),
                        Le = toread,
                    });
                    Log(0xb0, rs);
                    if (!rs.Success)
                    {
                        throw new IdCardReaderException();
                    }
                    Array.Copy(rs.data, 0, fileData, read, rs.data.Length);
                    // Advances by the requested length, not by the length returned.
                    read += toread;
                }
                // Files 32 and 33 hold several elements in sequence. The loop keeps reading until
                // a read at the next offset fails, and fileData is replaced on each pass, so
                // only the last element read is returned.
                position += tlvSize;
            }
            while (dgID == 32 || dgID == 33); // double file - rezidence address and family status

            onProgress(progressStage++);
            return fileData;
        }

        /// <summary>
        /// Works in place: names failing the prefix test become null, which connect treats as
        /// unusable; returns how many remain.
        /// </summary>
        int filterHighspeed(String[] readers)
        {
            int num = 0;
            for (int i = 0; i < readers.Length; i++)
            {
                if (readers[i].StartsWith("Avtor") && !readers[i].Contains("Token"))
                {
                    num++;
                }
                else
                {
                    readers[i] = null;
                }
            }
            return num;
        }

        /// <summary>
        /// Returns true with rdr connected to the first card that answers a select, or false with
        /// rdr null and lastErrorCode set.
        /// </summary>
        public bool connect()
        {
            string[] cidr = null;

            try
            {
                rdr = new SimpleReader();
                cidr = rdr.GetReadersByATR("3B0000", "FF006E");
            }
            catch (PCSC.PCSCException)
            {
                lastErrorCode = ER_NO_READERS;
                rdr = null;
                return false;
            }

            // With no ATR match the full list only decides which error to report: no readers, no
            // high-speed reader, or no card; connect fails in all three cases.
            if (cidr.Length == 0)
            {
                cidr = rdr.GetReaders(false);
                if (cidr.Length == 0)
                {
                    lastErrorCode = ER_NO_READERS;
                }
                else
                {
                    if ((highspeedFlags & 1) != 0)
                    {
                        int nidr = filterHighspeed(cidr);
                        if (nidr == 0)
                        {
                            lastErrorCode = ER_NO_HIGHSPEED;
                            rdr = null;
                            return false;
                        }
                    }
                    lastErrorCode = ER_NO_CARD;
                }
                rdr = null;
                return false;
            }

            if ((highspeedFlags & 1) != 0)
            {
                int nidr = filterHighspeed(cidr);
                if (nidr == 0)
                {
                    lastErrorCode = ER_NO_HIGHSPEED;
                    rdr = null;
                    return false;
                }
            }

            Response rs = null;
            // Tries candidates in order; null entries throw and fall to the catch, which moves to
            // the next one.
            for (int i = 0; ; i++)
            {
                if (i >= cidr.Length)
                {
                    lastErrorCode = ER_UNSUPPORTED_CARD;
                    rdr = null;
                    return false;
                }
                try
                {
                    if (cidr[i] == null)
                    {
                        throw new PCSC.PCSCException(SCardError.ReaderUnavailable);
                    }
                    rdr.Connect(cidr[i], PCSC.SCardShareMode.Shared);
                    rdr.BeginExclusive();
                    rs = rdr.Command("00A4020C02011C");// select "EF.Card_Access"
                    if (rs.SW12 == 0x6A82 || rs.SW12 == 0x6A86) // no EF.Card_Access
                    {
                        // This fallback accepts documents without a card-access file, which then
                        // need BAC.
                        rs = rdr.Command("00A4040C07A0000002471001"); // select ICAO PASSPORT application by RID
                    }
                    // A card that answered neither select is disconnected and the loop tries the
                    // next reader.
                    rdr.EndExclusive();
                    if (!rs.Success)
                    {
                        rdr.Disconnect();
                    }
                    else
                    {
                        break;
                    }
                }
                catch (PCSC.PCSCException)
                {
                    // A PC/SC error after a successful select, e.g. in EndExclusive, still keeps
                    // that card.
                    if (rs != null && rs.Success)
                    {
                        break;
                    }
                }
            }
            mrzName = null;
            lastErrorCode = ER_OK;
            return true;
        }

        /// <summary>
        /// Takes the MRZ from file 1, tag 5F1F: for "P&lt;" the name field is at offset 5, 39
        /// characters; for "I" or "T" it is the third 30-character line from offset 60. A missing
        /// MRZ or any other leading letters set ER_UNSUPPORTED_CARD and throw.
        /// </summary>
        void recognizeFormat()
        {
            var IDLine = idDatas.asString(1, "5F1F");
            if (IDLine != null)
            {
                if (IDLine.StartsWith("P<"))
                {
                    mrzName = IDLine.Substring(5, 39);
                }
                if (IDLine.StartsWith("I"))
                {
                    mrzName = IDLine.Substring(60, 30);
                }
                if (IDLine.StartsWith("T"))
                {
                    mrzName = IDLine.Substring(60, 30);
                }
            }

            if (mrzName == null)
            {
                lastErrorCode = ER_UNSUPPORTED_CARD;
                throw new IdCardReaderException("Unsupported document format");
            }

            docFormat = IDLine[0];
            if (docFormat == 'T')
            {
                docFormat = 'I';
            }
        }

        /// <summary>
        /// Hook for subclasses; receives 0, 1, 2 and so on after each PACE step and each file read,
        /// and once in debug mode.
        /// </summary>
        protected virtual void onProgress(int stage)
        {
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte for the first cnt bytes, e.g. {0x0A, 0xFF} with
        /// cnt 2 gives "0aff".
        /// </summary>
        static String bin2hex(byte[] bin,int cnt)
        {
            String ss = "";
            for (int i=0; i<cnt; i++)
            {
                if (bin[i] < 16) ss += "0";
                ss += Convert.ToString(bin[i],16);
            }
            return ss;
        }

        void Log(int ins, Response rs)
        {
        }

        /// <summary>
        /// Needs a prior connect() unless collectMode is exactly CM_DEBUG; it always releases and
        /// nulls the reader, so each call needs a fresh connect().
        /// </summary>
        public void collectData(int collectMode, int validationMode, string can6)
        {
            bool connSecure = true;

            progressStage = 0;
            mrzName = null;
            idDatas = new DataGroups(48);
            signedByList = null;
            lastErrorCode = ER_CONNECTION_LOST;

            connectMode = CONNECT_PACE;
            // A password longer than 30 characters goes to BacEngine; anything shorter is a PACE
            // CAN or PIN.
            if (can6.Length > 30) { connectMode = CONNECT_BAC; }

            // Loads stored files instead of reading a card; the validation results here are not
            // checked.
            if (collectMode == CM_DEBUG)
            {
                idDatas.loadFromFiles();
                recognizeFormat();
                onProgress(progressStage++);

                SodEngine sod = new SodEngine(sodParams);
                sod.SetTrusted(trustedList);
                sod.AddTrusted(trustedListExt);

                sod.VerifyContent(idDatas);
                sod.ValidateSigned(idDatas);
                sod.ValidateUaExt(idDatas);
                return;
            }

            if (rdr == null)
            {
                throw new IdCardReaderException("Not connected");
            }
            // Holds exclusive access for the whole session; the finally block below releases it.
            rdr.BeginExclusive();

            try
            {
                try
                {
                    if (connectMode == CONNECT_PACE)
                    {
                        paceStart(can6); // PACE authentification
                        encAlg = pace.getSecmCryptAlg();
                        decAlg = pace.getSecmCryptAlg();
                        macAlg = pace.getSecmMacAlg();
                        // PACE starts the counter at all zeros, one MAC block long.
                        ssc = new byte[macAlg.getBlockSize()];
                        smCommand(new CommandApdu()
                        {
                            CLA = 0x00,
                            INS = 0xa4,
                            P1P2 = 0x040C,
                            Data = new byte[]
                            {
                                0xa0,0x00,0x00,0x02,0x47,0x10,0x01,
                            },
                        });
                    }
                    else
                    {
                        // In BAC mode the same application select is sent in plain before
                        // authentication.
                        rdr.Transmit(new CommandApdu()
                        {
                            CLA = 0x00,
                            INS = 0xa4,
                            P1P2 = 0x040C,
                            Data = new byte[]
                            {
                                0xa0,0x00,0x00,0x02,0x47,0x10,0x01,
                            },
                        });
                        bacStart(can6); // BAC authentification
                        encAlg = bac.getSecmCryptAlg();
                        decAlg = bac.getSecmCryptAlg();
                        macAlg = bac.getSecmMacAlg();
                        ssc = bac.getSecmSSC();
                    }
                }
                catch (ArgumentException)
                {
                    // Argument errors from the engines become IdCardReaderException with the
                    // preset code.
                    throw new IdCardReaderException();
                }

                if ((collectMode & CM_EXTENDED) == CM_EXTENDED)
                {
                    // Tries files 1 through 46; failures are ignored and only non-empty results
                    // are stored.
                    for (int n = 1; n < 0x2F; n++)
                    {
                        try
                        {
                            byte[] data = readDataGroup(n);
                            if (data != null && data.Length > 0)
                            {
                                idDatas.setData(n, data);
                            }
                        }
                        catch
                        {
                            ; // just ignore
                        }
                    }

                    // Saving needs both flags; this mode still reads from the card.
                    if (collectMode == (CM_EXTENDED | CM_DEBUG))
                    {
                        idDatas.saveToFiles();
                    }
                }
                else
                {
                    idDatas.setData(1, readDataGroup(1)); // write mlinelist

                    if ((collectMode & CM_PHOTO) == CM_PHOTO)
                    {
                        idDatas.setData(5, readDataGroup(5)); // write to Portrait (Larger image)
                    }

                    if ((collectMode & CM_SIGNATURE) == CM_SIGNATURE)
                    {
                        idDatas.setData(7, readDataGroup(7)); // write to Signature or mark
                    }
                    if ((collectMode & CM_DSA) == CM_DSA)
                    {
                        idDatas.setData(35, readDataGroup(35)); // write to Passive Athentification
                    }

                    // Files 11 and 12 are always read; the name, personal number and issue getters
                    // use them.
                    idDatas.setData(11, readDataGroup(11));
                    idDatas.setData(12, readDataGroup(12));

                    if (validationMode > VM_MANUAL)
                    {
                        idDatas.setData(29, readDataGroup(29)); // document security object
                    }

                    idDatas.setData(32, readDataGroup(32)); // registration address
                    idDatas.setData(33, readDataGroup(33)); // family status
                    idDatas.setData(34, readDataGroup(34));

                    // Active authentication: file 15 supplies what AuthEngine needs, a nonce goes
                    // out with INTERNAL AUTHENTICATE (INS 88), and the reply is checked; a failed
                    // check is raised as ER_VALIDATION_CLONE only after the data checks.
                    if (validationMode > VM_BASIC)
                    {
                        idDatas.setData(15, readDataGroup(15)); // required for auth
                        AuthEngine ae = new AuthEngine();
                        if (!ae.isAuthSupported(idDatas))
                        {
                            raiseVError(ER_AUTH_GENARAL);
                        }

                        byte[] nonce = ae.getNonce(idDatas);

                        Response rs =  smCommand(new CommandApdu() // CHALLENGE
                        {
                            CLA = 0x00,
                            INS = 0x88,
                            P1P2 = 0x0000,
                            Data = nonce,
                            Le = 0,
                        });
                        connSecure = ae.check(rs.data);
                    }
                }
            }
            finally
            {
                try
                {
                    // Release errors are ignored and rdr is nulled regardless.
                    rdr.EndExclusive();
                    rdr.Disconnect();
                }
                catch (Exception)
                {
                }
                rdr = null;
            }

            // Runs after the reader is released, so an unsupported layout fails with the card
            // already disconnected.
            recognizeFormat();

            if (validationMode > VM_MANUAL)
            {
                SodEngine sod = new SodEngine(sodParams);
                sod.SetTrusted(trustedList);
                sod.AddTrusted(trustedListExt);
                sod.AllowTestCertificates(testCertsAllowed);

                // Checks run in order and the first failure raises; signedByList is filled only
                // when all pass.
                if(!sod.VerifyContent(idDatas)) { raiseVError(ER_VALIDATION_DATA); }
                if(!sod.ValidateSigned(idDatas)) { raiseVError(ER_VALIDATION_ICAO,sod.getLastKeyIdentifier()); }
                if (validationMode == VM_FULL)
                {
                    if (!sod.ValidateUaExt(idDatas)) { raiseVError(ER_VALIDATION_UA, sod.getLastKeyIdentifier()); }
                }

                if(!connSecure) { raiseVError(ER_VALIDATION_CLONE); }

                signedByList = sod.getSignedByList();
            }

            lastErrorCode = ER_OK;
        }

        public int getLastErrorCode()
        {
            return lastErrorCode;
        }

        public void setTrustedList(byte[][] certList)
        {
            trustedList = certList;
        }

        /// <summary>
        /// Stores a second list, replacing any earlier one; collectData passes it through
        /// AddTrusted after SetTrusted.
        /// </summary>
        public void addToTrustedList(byte[][] certList)
        {
            trustedListExt = certList;
        }
        public void setTestCertsAllowed(bool allow)
        {
            testCertsAllowed = allow;
        }
        /// <summary>
        /// Builds the SodParams given to each SodEngine that collectData creates; until called they
        /// are null.
        /// </summary>
        public void setOnlineSources(string trustedFolder, string cacheFolder, string caList,
            string proxy, int proxyPort, string proxyUser, string proxyPassword)
        {
            sodParams = new SodParams()
            {
                caList              = caList,
                trustedCaFolder     = trustedFolder,
                signerCacheFolder   = cacheFolder,
                proxyAddress        = proxy,
                proxyPort           = proxyPort,
                proxyUser           = proxyUser,
                proxyPassword       = proxyPassword
            };
        }

        public void setHighspeedMode(int flags)
        {
            // Rejects flags with any of bits 8 to 23 set; only bit 0 is used by connect.
            if ((flags & 0xFFFF00) != 0)
            {
                throw new ArgumentException();
            }
            highspeedFlags = flags;
        }

        /// <summary>
        /// Null until a collectData call with validation passes every check.
        /// </summary>
        public byte[][] getSignedByCertificates()
        {
            return signedByList;
        }

        /// <summary>
        /// Turns MRZ filler '&lt;' into spaces.
        /// </summary>
        String sFilter(String s)
        {
            if (s == null) { return null; }
            return s.Replace('<', ' ');
        }

        /// <summary>
        /// Replaces the first character of the first double space with a comma, so "AAA&lt;&lt;BBB"
        /// after sFilter becomes "AAA, BBB".
        /// </summary>
        String dFilter(String s)
        {
            if (s == null) { return null; }
            StringBuilder sb = new StringBuilder(s);
            int pos = s.IndexOf("  ");
            if (pos >= 0)
            {
                sb[pos] = ',';
            }
            return sb.ToString();
        }
        /// <summary>
        /// Prefixes the century taken from the personal number: with one starting "20", "050312"
        /// becomes "20050312"; otherwise the six digits stay unchanged.
        /// </summary>
        String bdFilter(String s)
        {
            if (s == null) { return null; }
            var personalNumber = getPersonalNumber();
            if (personalNumber != null)
            {
                if (personalNumber.StartsWith("19"))
                {
                    s = "19" + s;
                }
                if (personalNumber.StartsWith("20"))
                {
                    s = "20" + s;
                }
            }
            return s;
        }

        /// <summary>
        /// Changes the array in place and returns the same array.
        /// </summary>
        String[] sdFilter(String[] list)
        {
            if (list == null) { return null; }
            for (int i=0; i<list.Length; i++)
            {
                list[i] = sFilter(list[i]);
            }
            return list;
        }

        /// <summary>
        /// Trims trailing '&lt;' and cuts at the first "&lt;&lt;";
        /// "AAA&lt;BB&lt;&lt;CCC&lt;DD&lt;&lt;&lt;" gives "AAA BB".
        /// </summary>
        public String getSurname() // фамилия владельца ДУЛ
        {
            string s = mrzName.TrimEnd(new char[] { '<' });
            int i = s.IndexOf("<<");
            if (i >= 0)
            {
                s = s.Substring(0, i);
            }
            return sFilter(s);
        }

        /// <summary>
        /// Returns what follows the first "&lt;&lt;", so the same example gives "CCC DD"; null when
        /// no "&lt;&lt;" is present.
        /// </summary>
        public String getGivenName() // имя владельца ДУЛ
        {
            string s = mrzName.TrimEnd(new char[] { '<' });
            int i = s.IndexOf("<<");
            if (i < 0)
            {
                return null;
            }
            return sFilter(s.Substring(i + 2));
        }

        /// <summary>
        /// Prefers the full name in file 11, tag 5F0E, and falls back to the MRZ surname and given
        /// names joined by a space.
        /// </summary>
        public String getFullName() // полное имя владельца ДУЛ
        {
            string fullName = dFilter(sFilter(idDatas.asString(11, "5F0E")));
            if (fullName == null)
            {
                fullName = getSurname() + " " + getGivenName();
            }
            return fullName;
        }

        public String getOtherNames() // Инициал владельца ДУЛ
        {
            return idDatas.asString(11, "5F0F");
        }

        /// <summary>
        /// Prefers file 11, tag 5F2B, as stored; otherwise takes the MRZ YYMMDD (offset 30 for the
        /// ID layout, 57 for the passport layout) with the century from bdFilter.
        /// </summary>
        public String getDateOfBirth() // дата рождения
        {
            var  db = idDatas.asString(11, "5F2B");
            if(db != null)
            {
                return db;
            }
            db = idDatas.asString(1, "5F1F");
            if (docFormat == 'I')
            {
                return bdFilter(db.Substring(30, 6));
            }
            if (docFormat == 'P')
            {
                return bdFilter(db.Substring(57, 6));
            }
            return null;
        }

        public String getPlaceOfBirth() // место рождения (?)
        {
            return sFilter(idDatas.asString(11, "5F11"));
        }

        /// <summary>
        /// The three-letter nationality sits at offset 45 in the ID layout and 54 in the passport
        /// layout.
        /// </summary>
        public String getNationality() // гражданство
        {
            var MRZ = idDatas.asString(1, "5F1F");
            if (docFormat == 'I')
            {
                return MRZ.Substring(45, 3);
            }
            if (docFormat == 'P')
            {
                return MRZ.Substring(54, 3);
            }
            return null;
        }

        /// <summary>
        /// Prefers file 11, tag 5F10; otherwise the MRZ optional field (15 characters at offset 15,
        /// or 14 at offset 72) with trailing '&lt;' removed.
        /// </summary>
        public String getPersonalNumber() // РНОКПП владельца ДУЛ
        {
            string inn = idDatas.asString(11, "5F10");
            if (inn != null) return inn;
            var MRZ = idDatas.asString(1, "5F1F");
            if (docFormat == 'I')
            {
                return sFilter(MRZ.Substring(15, 15).TrimEnd(new char[] { '<' }));
            }
            if (docFormat == 'P')
            {
                return sFilter(MRZ.Substring(72, 14).TrimEnd(new char[] { '<' }));
            }
            return null;
        }

        /// <summary>
        /// One character at offset 37 for the ID layout or 64 for the passport layout.
        /// </summary>
        public String getSex() // пол
        {
            var MRZ = idDatas.asString(1, "5F1F");
            if (docFormat == 'I')
            {
                return MRZ.Substring(37, 1);
            }
            if (docFormat == 'P')
            {
                return MRZ.Substring(64, 1);
            }
            return null;
        }

        public String getIssuingState() // код страны выдачи
        {
            // Offsets 2 to 4 hold the issuing state in both MRZ layouts.
            return sFilter(idDatas.asString(1, "5F1F").Substring(2, 3));
        }

        public String getIssuingAuthority() // кем выдан
        {
            return idDatas.asString(12, "5F19");
        }
        public String getIssuingDate() // когда выдан
        {
            return idDatas.asString(12, "5F26");
        }
        /// <summary>
        /// Takes the MRZ YYMMDD expiry and borrows the century from the issue date; if that gives a
        /// date before issue, the century is raised by one. Issued "19980515", expiry "080515":
        /// "19080515" is earlier, so the result is "20080515".
        /// </summary>
        public String getDateExpiry() // срок действия
        {
            var MRZ = idDatas.asString(1, "5F1F");
            var issued = getIssuingDate();
            string expiry = null;
            if (docFormat == 'I')
            {
                expiry = MRZ.Substring(38, 6);
            }
            if (docFormat == 'P')
            {
                expiry = MRZ.Substring(65, 6);
            }
            // Without an issue date the 2000s are assumed.
            if (expiry == null || issued == null)
                return "20" + expiry;

            expiry = issued.Substring(0, 2) + expiry;
            if (expiry.CompareTo(issued) < 0)
            {
                StringBuilder sb = new StringBuilder(expiry);
                sb[1]++;
                if (sb[1] > '9')
                {
                    sb[1] = '0'; sb[0]++;
                }
                expiry = sb.ToString();
            }
            return expiry;
        }

        public byte[] getPortrait()
        {
            return idDatas.asBinary(5, "5F40");
        }

        public byte[] getSignatureOrMark()
        {
            return idDatas.asBinary(7, "5F43");
        }

        public String getMRZ()
        {
            return idDatas.asString(1, "5F1F");
        }

        /// <summary>
        /// Uses the last entry of file 32 and returns the text before its last ';'.
        /// </summary>
        public String getUaRegistrationAddress()
        {
            string[] sds = getUaRegistrationAddressList();
            if (sds == null) return null;
            var sd = sds[sds.Length - 1];
            return sd.Remove(sd.LastIndexOf(';'));
        }

        /// <summary>
        /// Returns the text after the last ';' of the same last entry.
        /// </summary>
        public String getUaRegistrationAddressRDate()
        {
            string[] sds = getUaRegistrationAddressList();
            if (sds == null) return null;
            var sd = sds[sds.Length - 1];
            return sd.Substring(sd.LastIndexOf(';') + 1);
        }

        /// <summary>
        /// Same split as the address, applied to the last entry of file 33.
        /// </summary>
        public String getUaFamilyStatus()
        {
            string[] sds = getUaFamilyStatusList();
            if (sds == null) return null;
            var sd = sds[sds.Length - 1];
            return sd.Remove(sd.LastIndexOf(';'));
        }

        public String getUaFamilyStatusRDate()
        {
            string[] sds = getUaFamilyStatusList();
            if (sds == null) return null;
            var sd = sds[sds.Length - 1];
            return sd.Substring(sd.LastIndexOf(';')+1);
        }

        /// <summary>
        /// Entries come from file 32 with '&lt;' turned into spaces in place.
        /// </summary>
        public String[] getUaRegistrationAddressList()
        {
            return sdFilter(idDatas.asSDList(32));
        }

        public String[] getUaFamilyStatusList()
        {
            return sdFilter(idDatas.asSDList(33));
        }

        /// <summary>
        /// Read from file 34 with the path "3081", '&lt;' turned into spaces.
        /// </summary>
        public String getUaINN()
        {
            return sFilter(idDatas.asString(34, "3081"));
        }

    }
}
