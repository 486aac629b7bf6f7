/*
 * Connects to the card in the named reader and runs the one GemaltoAPDU call the command names. It
 * opens a PC/SC context, connects in shared mode with T=0 or T=1, and begins a transaction. Each
 * step runs only when the one before it returned SCARD_S_SUCCESS, so retCode ends up holding the
 * first failure or the command's own result. Cleanup runs in reverse order before anything is
 * printed.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using HSSCardISO7816;
using HSWinSCard;

namespace Example
{
    #region Program class

    /// <summary>
    /// Opens the card in the reader named on the command line and runs one call of GemaltoAPDU.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "Example READER serial | verify-user PIN | verify-admin PIN | change-user OLD NEW | change-admin OLD NEW | unblock-user ADMIN NEW";

        /// <summary>
        /// Prints the returned code's name, with the retries or the serial number where the call
        /// gives them; the exit code is 0 only for SCARD_S_SUCCESS.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            GemaltoAPDU gemalto = new();
            string command = args[1];
            // Missing arguments become null and are passed to the Gemalto call as they are.
            string arg1 = args.ElementAtOrDefault(2);
            string arg2 = args.ElementAtOrDefault(3);
            string serialNumber = null;
            // This stays -1 unless a verify call writes the tries left.
            int retries = -1;
            nint card = IntPtr.Zero;

            SCardFunctionReturnCodes retCode = WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, out nint context);

            if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                retCode = WinSCard.SCardConnect(context, args[0], SCardShareMode.SCARD_SHARE_SHARED, SCardProtocol.SCARD_PROTOCOL_T0 | SCardProtocol.SCARD_PROTOCOL_T1, out card, out uint activeProtocol);

                if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    retCode = WinSCard.SCardBeginTransaction(card);
                }

                if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // The protocol is the one SCardConnect chose. The length is the struct's
                    // marshalled size, which is 8 bytes on Windows and 16 on 64-bit Linux.
                    SCARD_IO_REQUEST pioSendPci = new() { dwProtocol = new CULong(activeProtocol), cbPciLength = new CULong((uint)Marshal.SizeOf<SCARD_IO_REQUEST>()) };

                    switch (command)
                    {
                        case "serial": retCode = gemalto.GetSerialNumber(card, pioSendPci, out serialNumber); break;
                        case "verify-user": retCode = gemalto.VerifyUserPin(card, pioSendPci, arg1, ref retries); break;
                        case "verify-admin": retCode = gemalto.VerifyAdminPin(card, pioSendPci, arg1, ref retries); break;
                        case "change-user": retCode = gemalto.ChangeUserPin(card, pioSendPci, arg1, arg2); break;
                        case "change-admin": retCode = gemalto.ChangeAdminPin(card, pioSendPci, arg1, arg2); break;
                        case "unblock-user": retCode = gemalto.UnblockUserPin(card, pioSendPci, arg1, arg2); break;
                        default:
                            Console.Error.WriteLine(Usage);
                            // An unknown command still ends the transaction, and it makes the exit
                            // code 1.
                            retCode = SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
                            break;
                    }

                    // This result is ignored, so retCode keeps the command's result.
                    WinSCard.SCardEndTransaction(card, SCardDisposition.SCARD_LEAVE_CARD);
                }

                // This is reached even when BeginTransaction failed, so a connected card is still
                // disconnected.
                if (card != IntPtr.Zero)
                {
                    WinSCard.SCardDisconnect(card, SCardDisposition.SCARD_LEAVE_CARD);
                }

                WinSCard.SCardReleaseContext(context);
            }

            Console.WriteLine(retCode);

            // Retries are printed for verify commands even when they fail. The serial number is
            // printed only when GetSerialNumber set it.
            if (command is "verify-user" or "verify-admin")
            {
                Console.WriteLine("retries {0}", retries);
            }
            else if (serialNumber != null)
            {
                Console.WriteLine("serial {0}", serialNumber);
            }

            return retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS ? 0 : 1;
        }
    }

    #endregion
}
