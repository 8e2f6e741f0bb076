// Stand-in for the PC/SC library's core types (namespace PCSC): error codes, modes and the calls into
// pcsc-lite (libpcsclite.so.1, served by pcscd).
using System;
using System.Runtime.InteropServices;

namespace PCSC
{
    public enum SCardError
    {
        Success = 0,
        InternalError = unchecked((int)0x80100001),
        InvalidHandle = unchecked((int)0x80100003),
        InsufficientBuffer = unchecked((int)0x80100008),
        UnknownReader = unchecked((int)0x80100009),
        Timeout = unchecked((int)0x8010000A),
        SharingViolation = unchecked((int)0x8010000B),
        NoSmartcard = unchecked((int)0x8010000C),
        ProtocolMismatch = unchecked((int)0x8010000F),
        ReaderUnavailable = unchecked((int)0x80100017),
        NoService = unchecked((int)0x8010001D),
        NoReadersAvailable = unchecked((int)0x8010002E),
        UnresponsiveCard = unchecked((int)0x80100066),
        UnpoweredCard = unchecked((int)0x80100067),
        RemovedCard = unchecked((int)0x80100069),
    }

    public enum SCardShareMode
    {
        Exclusive = 1,
        Shared = 2,
        Direct = 3,
    }

    [Flags]
    public enum SCardProtocol
    {
        Unset = 0,
        T0 = 1,
        T1 = 2,
        Raw = 4,
        Any = T0 | T1,
    }

    public class PCSCException : Exception
    {
        public PCSCException(SCardError error)
            : base("PC/SC error " + error + " (0x" + ((int)error).ToString("X8") + ")")
        {
        }
    }

    // pcsc-lite on 64-bit Linux: DWORD, LONG and handles are unsigned long (8 bytes), hence IntPtr.
    internal static class WinSCard
    {
        const string Lib = "libpcsclite.so.1";

        internal const int SCARD_SCOPE_SYSTEM = 2;
        internal const int SCARD_LEAVE_CARD = 0;
        internal const int SCARD_RESET_CARD = 1;

        [StructLayout(LayoutKind.Sequential)]
        internal struct SCARD_IO_REQUEST
        {
            public IntPtr dwProtocol;
            public IntPtr cbPciLength;
        }

        [DllImport(Lib)]
        internal static extern IntPtr SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(Lib)]
        internal static extern IntPtr SCardReleaseContext(IntPtr hContext);

        [DllImport(Lib)]
        internal static extern IntPtr SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport(Lib)]
        internal static extern IntPtr SCardConnect(IntPtr hContext, byte[] szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport(Lib)]
        internal static extern IntPtr SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);

        [DllImport(Lib)]
        internal static extern IntPtr SCardStatus(IntPtr hCard, byte[] szReaderName, ref IntPtr pcchReaderLen, out IntPtr pdwState, out IntPtr pdwProtocol, byte[] pbAtr, ref IntPtr pcbAtrLen);

        [DllImport(Lib)]
        internal static extern IntPtr SCardBeginTransaction(IntPtr hCard);

        [DllImport(Lib)]
        internal static extern IntPtr SCardEndTransaction(IntPtr hCard, IntPtr dwDisposition);

        [DllImport(Lib)]
        internal static extern IntPtr SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

        // Throws PCSCException for any result but success.
        internal static void check(IntPtr rc)
        {
            int code = unchecked((int)rc.ToInt64());
            if (code != 0)
                throw new PCSCException((SCardError)code);
        }
    }
}
