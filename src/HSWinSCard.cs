using System;
using System.Reflection;
using System.Runtime.InteropServices;
using NLog;

namespace HSWinSCard
{
    #region PC/SC types

    /// <summary>
    /// The PC/SC return codes that the library names. Any other code that PC/SC returns is cast
    /// through as it is.
    /// </summary>
    public enum SCardFunctionReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0x00000000,
        SCARD_F_INTERNAL_ERROR = 0x80100001,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_F_COMM_ERROR = 0x80100013,
        SCARD_E_UNEXPECTED = 0x8010001F,
        SCARD_W_WRONG_CHV = 0x8010006B,
        SCARD_W_CHV_BLOCKED = 0x8010006C
    }

    /// <summary>
    /// What to do with the card when a transaction ends or the card is disconnected.
    /// </summary>
    public enum SCardDisposition : uint
    {
        SCARD_LEAVE_CARD = 0
    }

    /// <summary>
    /// The scope of a resource manager context.
    /// </summary>
    public enum SCardScope : uint
    {
        SCARD_SCOPE_SYSTEM = 2
    }

    /// <summary>
    /// How a connection shares the card with other applications.
    /// </summary>
    public enum SCardShareMode : uint
    {
        SCARD_SHARE_SHARED = 2
    }

    /// <summary>
    /// The transmission protocols that a connection accepts.
    /// </summary>
    [Flags]
    public enum SCardProtocol : uint
    {
        SCARD_PROTOCOL_T0 = 1,
        SCARD_PROTOCOL_T1 = 2
    }

    /// <summary>
    /// The protocol control information of a transmit, laid out as PC/SC's own: C unsigned longs,
    /// 4 bytes on Windows and 8 on 64-bit Linux.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SCARD_IO_REQUEST
    {
        public CULong dwProtocol;
        public CULong cbPciLength;
    }

    /// <summary>
    /// A failure that carries the PC/SC return code to report for it.
    /// </summary>
    public class SCardException : Exception
    {
        public readonly SCardFunctionReturnCodes returnCode;

        public SCardException(string message, SCardFunctionReturnCodes code) : base(message)
        {
            returnCode = code;
        }
    }

    #endregion


    #region WinSCard class

    /// <summary>
    /// The PC/SC calls, made by P/Invoke to winscard.dll on Windows and to pcsc-lite's
    /// libpcsclite.so.1 on Linux. Every call returns its status as a code and never throws.
    /// </summary>
    public static class WinSCard
    {
        private const string WinSCardLibrary = "winscard.dll";

        static WinSCard()
        {
            NativeLibrary.SetDllImportResolver(typeof(WinSCard).Assembly, ResolveLibrary);
        }

        #region PC/SC calls

        /// <summary>
        /// Establishes a resource manager context.
        /// </summary>
        public static SCardFunctionReturnCodes SCardEstablishContext(SCardScope dwScope, out nint phContext)
        {
            nint context = IntPtr.Zero;
            SCardFunctionReturnCodes retCode = CallPCSC("SCardEstablishContext", () => NativeMethods.SCardEstablishContext(new CULong((uint)dwScope), IntPtr.Zero, IntPtr.Zero, out context));

            phContext = context;
            return retCode;
        }

        /// <summary>
        /// Connects to the card in the named reader; pdwActiveProtocol receives the protocol in use.
        /// </summary>
        public static SCardFunctionReturnCodes SCardConnect(nint hContext, string szReader, SCardShareMode dwShareMode, SCardProtocol dwPreferredProtocols, out nint phCard, out uint pdwActiveProtocol)
        {
            nint card = IntPtr.Zero;
            CULong activeProtocol = default;
            SCardFunctionReturnCodes retCode = CallPCSC("SCardConnect", () => NativeMethods.SCardConnect(hContext, szReader, new CULong((uint)dwShareMode), new CULong((uint)dwPreferredProtocols), out card, out activeProtocol));

            phCard = card;
            pdwActiveProtocol = (uint)activeProtocol.Value;
            return retCode;
        }

        /// <summary>
        /// Starts a transaction, which keeps other applications from the card until it ends.
        /// </summary>
        public static SCardFunctionReturnCodes SCardBeginTransaction(nint hCard)
        {
            return CallPCSC("SCardBeginTransaction", () => NativeMethods.SCardBeginTransaction(hCard));
        }

        /// <summary>
        /// Ends the transaction on the card.
        /// </summary>
        public static SCardFunctionReturnCodes SCardEndTransaction(nint hCard, SCardDisposition dwDisposition)
        {
            return CallPCSC("SCardEndTransaction", () => NativeMethods.SCardEndTransaction(hCard, new CULong((uint)dwDisposition)));
        }

        /// <summary>
        /// Sends an APDU to the card; pcbRecvLength gives the size of pbRecvBuffer and receives the
        /// length of the response.
        /// </summary>
        public static SCardFunctionReturnCodes SCardTransmit(nint hCard, SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, uint cbSendLength, SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength)
        {
            CULong recvLength = new(pcbRecvLength);
            SCardFunctionReturnCodes retCode = CallPCSC("SCardTransmit", () => NativeMethods.SCardTransmit(hCard, pioSendPci, pbSendBuffer, new CULong(cbSendLength), pioRecvPci, pbRecvBuffer, ref recvLength));

            pcbRecvLength = (uint)recvLength.Value;
            return retCode;
        }

        /// <summary>
        /// Disconnects from the card.
        /// </summary>
        public static SCardFunctionReturnCodes SCardDisconnect(nint hCard, SCardDisposition dwDisposition)
        {
            return CallPCSC("SCardDisconnect", () => NativeMethods.SCardDisconnect(hCard, new CULong((uint)dwDisposition)));
        }

        /// <summary>
        /// Releases the resource manager context.
        /// </summary>
        public static SCardFunctionReturnCodes SCardReleaseContext(nint hContext)
        {
            return CallPCSC("SCardReleaseContext", () => NativeMethods.SCardReleaseContext(hContext));
        }

        #endregion


        #region Helper functions

        /// <summary>
        /// Makes one PC/SC call and turns its LONG result, or any exception, into the returned code.
        /// </summary>
        private static SCardFunctionReturnCodes CallPCSC(string function, Func<CLong> pcscCall)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                retCode = (SCardFunctionReturnCodes)unchecked((uint)pcscCall().Value);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(function + " failed", retCode);
                }
            }
            catch (Exception ex)
            {
                string logStr = string.Empty;

                if (ex.GetType() == typeof(SCardException))
                {
                    logStr = string.Format("WinSCard Exception occurred: {0}", ex.Message);
                    retCode = ((SCardException)ex).returnCode;
                }
                else
                {
                    logStr = string.Format("Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
                }

                LogManager.GetCurrentClassLogger()?.Error(logStr);
            }

            return retCode;
        }

        /// <summary>
        /// Loads pcsc-lite in place of winscard.dll on Linux; elsewhere the default search applies.
        /// </summary>
        private static nint ResolveLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName == WinSCardLibrary && OperatingSystem.IsLinux())
            {
                return NativeLibrary.Load("libpcsclite.so.1");
            }

            return IntPtr.Zero;
        }

        #endregion


        #region Native methods

        /// <summary>
        /// The PC/SC exports. DWORD and LONG are C unsigned long and long, so one declaration fits
        /// both Windows and Linux; Windows exports SCardConnect as SCardConnectA for ANSI names.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport(WinSCardLibrary)]
            public static extern CLong SCardEstablishContext(CULong dwScope, nint pvReserved1, nint pvReserved2, out nint phContext);

            [DllImport(WinSCardLibrary, CharSet = CharSet.Ansi)]
            public static extern CLong SCardConnect(nint hContext, string szReader, CULong dwShareMode, CULong dwPreferredProtocols, out nint phCard, out CULong pdwActiveProtocol);

            [DllImport(WinSCardLibrary)]
            public static extern CLong SCardBeginTransaction(nint hCard);

            [DllImport(WinSCardLibrary)]
            public static extern CLong SCardEndTransaction(nint hCard, CULong dwDisposition);

            [DllImport(WinSCardLibrary)]
            public static extern CLong SCardTransmit(nint hCard, SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, CULong cbSendLength, SCARD_IO_REQUEST pioRecvPci, [Out] byte[] pbRecvBuffer, ref CULong pcbRecvLength);

            [DllImport(WinSCardLibrary)]
            public static extern CLong SCardDisconnect(nint hCard, CULong dwDisposition);

            [DllImport(WinSCardLibrary)]
            public static extern CLong SCardReleaseContext(nint hContext);
        }

        #endregion
    }

    #endregion
}
