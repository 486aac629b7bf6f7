/*
 * Verifies, changes and unblocks the card's user and admin PINs, and reads the card serial number,
 * by sending ISO 7816 APDUs through a WinSCard handle. The public overrides check their arguments
 * and pass the work to private helpers. The change and unblock helpers start with
 * GEMSAFEVerifyPin, which selects the card application by name and then sends VERIFY; only after
 * that do they select files and send the PIN-changing command. Inside each method, failures are
 * raised as SCardException and caught at the end of the same method, logged through NLog and
 * turned into an SCardFunctionReturnCodes value, so callers see return codes and not exceptions.
 * The class keeps no fields; the handle and protocol header are passed unchanged to every call.
 */
using System;
using System.Text;
using HSWinSCard;
using HSUtils;
using HSCryptoAPI;
using HSISO7816;
using NLog;

namespace HSSCardISO7816
{
    #region GemaltoAPDU class

    /// <summary>
    /// Overrides the SCardAPDUCommon PIN and serial-number operations for one card family. Each
    /// override returns a status code and does not throw for card or argument errors.
    /// </summary>
    public class GemaltoAPDU : SCardAPDUCommon
    {
        #region Overridden

        /// <summary>
        /// Verifies the user PIN against the card. retries is set to -1 before anything else, so a
        /// failed argument check reports -1. Otherwise it holds whatever GEMSAFEVerifyPin wrote:
        /// the remaining tries on a wrong PIN, 0 when blocked, or 3 on success.
        /// </summary>
        public override SCardFunctionReturnCodes VerifyUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string pinNumber, ref int retries)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                // Reset up front so that an early throw never leaves a stale count from an earlier
                // call in the caller's variable.
                retries = -1;

                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(pinNumber))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // The PIN is placed in an 8-byte VERIFY data field by the helper, so longer PINs
                // are rejected here with SCARD_E_INVALID_PARAMETER. Without this check, the
                // helper's copy into its buffer would throw and the caller would get
                // SCARD_E_UNEXPECTED instead.
                if (pinNumber.Length > 8)
                {
                    throw new SCardException("Pin number length is greater than that of the supported ISO7816 standard", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // The helper has already logged its own failure. Rethrowing here logs a second
                // line and returns the helper's code unchanged through the catch below.
                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, APDUPIN.USER, pinNumber, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerifyPin failed", retCode);
                }
            }
            catch (Exception ex)
            {
                string logStr = string.Empty;

                // The type is compared exactly, so a subclass of SCardException falls through to
                // the generic branch and loses its returnCode.
                if (ex.GetType() == typeof(SCardException))
                {
                    logStr = string.Format("WinSCard Exception occurred: {0}", ex.Message);
                    retCode = ((SCardException)ex).returnCode;
                }
                else
                {
                    logStr = string.Format("Exception occurred: {0}", ex.Message);

                    // An earlier non-success code is kept; only an exception raised while retCode
                    // still says success is mapped to SCARD_E_UNEXPECTED.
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
        /// Verifies the admin (SO) PIN and then always ends the card transaction on the handle.
        /// Unlike the user variant there is no 8-character length check, so a longer PIN makes the
        /// helper's buffer copy throw and comes back as SCARD_E_UNEXPECTED.
        /// </summary>
        public override SCardFunctionReturnCodes VerifyAdminPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, ref int retries)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            // Preset before the argument check, so an invalid-argument return still reports 3 to
            // the caller.
            retries = 3;    // assume 3 retries

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(adminPin) || retries == 0)
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // On return retries holds the helper's value: the remaining tries decoded from
                // SW2, 0 when blocked, or 3 on success.
                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, APDUPIN.ADMIN, adminPin, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerifyPin failed", retCode);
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
            finally
            {
                // Runs on success and failure alike, as long as the handle is non-zero.
                // SCARD_LEAVE_CARD leaves the card in place without reset or eject. A failure here
                // is only logged and does not replace retCode.
                if (hndl != IntPtr.Zero)
                {
                    var endRetCode = WinSCard.SCardEndTransaction(hndl, SCardDisposition.SCARD_LEAVE_CARD);
                    if (endRetCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Error(new SCardException("SCardEndTransaction failed", endRetCode).Message);
                    }
                }
            }

            return retCode;
        }



        /// <summary>
        /// Changes the user PIN from currentPin to newPin. All card traffic happens in
        /// GEMSAFEChangeUserPin; this wrapper only checks that the arguments are present and maps
        /// any failure to a return code.
        /// </summary>
        public override SCardFunctionReturnCodes ChangeUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string currentPin, string newPin)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(currentPin) || string.IsNullOrWhiteSpace(newPin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                retCode = GEMSAFEChangeUserPin(hndl, pioSendPci, currentPin, newPin);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEChangeUserPin failed", retCode);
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
        /// Changes the admin PIN. Its catch block also recognises CryptoAPIException by exact type,
        /// but maps it to SCARD_E_UNEXPECTED just as the generic branch does; the two differ only
        /// in the log text.
        /// </summary>
        public override SCardFunctionReturnCodes ChangeAdminPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(adminPin) || string.IsNullOrWhiteSpace(newAdminPin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                retCode = GEMSAFEChangeAdminPin(hndl, pioSendPci, adminPin, newAdminPin);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEChangeAdminPin failed", retCode);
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
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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
        /// Resets the user PIN to newUserPin using the admin PIN as authority. adminPin goes first
        /// and newUserPin second in the helper's 16-byte command data.
        /// </summary>
        public override SCardFunctionReturnCodes UnblockUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newUserPin)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(adminPin) || string.IsNullOrWhiteSpace(newUserPin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                retCode = GEMSAFEUnblockPin(hndl, pioSendPci, default(APDUPIN), adminPin, newUserPin);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEUnblock failed", retCode);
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
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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
        /// Reads the card serial number with one or two GET DATA exchanges. outSerialNumber is set
        /// in finally, so it is always assigned: null on any failure and a string built from 8
        /// response bytes on success.
        /// </summary>
        public override SCardFunctionReturnCodes GetSerialNumber(nint hndl, SCARD_IO_REQUEST pioSendPci, out string outSerialNumber)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            // Stays null unless every check passes, which is how callers can tell a failed read
            // apart through the out parameter.
            string serNumStr = null;
            byte respDataLen = 0;
            // A 512-byte receive buffer. respBufLen is reset to its full size before each
            // transmit, because SCardTransmit overwrites it with the number of bytes actually
            // received.
            byte[] respBuffer = new byte[0x200];
            byte[] serialNumBuffer = new byte[8];
            uint respBufLen = 0;
            // ISO 7816-4 GET DATA (INS 0xCA) with class byte 0x80, P1/P2 0x9F/0x7F and Le 0. Byte
            // 4 is the Le that gets patched when the card answers with the exact length it wants.
            byte[] reqBuffer = [ 0x80, 0xCA, 0x9F, 0x7F, 0x00 ];

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null)
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                respBuffer.Fill(0);

                respBufLen = (uint)respBuffer.Length;

                retCode = WinSCard.SCardTransmit(hndl, pioSendPci, reqBuffer, (uint)reqBuffer.Length, null, respBuffer, ref respBufLen);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SCardTransmit(1) failed", retCode);
                }

                // The last two received bytes are SW1 and SW2. Anything other than 90 00 is
                // accepted here only if SW1 is 0x6C, the ISO 7816 reply meaning the Le was wrong
                // and SW2 holds the exact length to ask for.
                if ((respBuffer[respBufLen - 2] != 0x90) || (respBuffer[respBufLen - 1] != 0x00))
                {
                    if (respBuffer[respBufLen - 2] != 0x6C)
                    {
                        throw new SCardException("SCardTransmit(1) failed to retreive the expected length response", SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR);
                    }

                    // For example, a reply of 6C 2D gives respDataLen 0x2D = 45. That passes the
                    // 21-byte minimum, and the command is resent with byte 4 set to 45.
                    respDataLen = respBuffer[respBufLen - 1];

                    // we're expecting this to be at least 21 bytes in length

                    if (respDataLen < 21)
                    {
                        throw new SCardException("SCardTransmit(1) did not return the minimum number of expected bytes", SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR);
                    }

                    // The receive length has to be restored to the full buffer size; otherwise the
                    // second transmit would be limited to the 2 bytes of the first reply.
                    respBufLen = (uint)respBuffer.Length;

                    respBuffer.Fill(0);

                    reqBuffer[4] = respDataLen;

                    retCode = WinSCard.SCardTransmit(hndl, pioSendPci, reqBuffer, (uint)reqBuffer.Length, null, respBuffer, ref respBufLen);
                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException("SCardTransmit(2) failed", retCode);
                    }
                }

                // Checks the final status, whether it came from the first exchange or the resend
                // after 6C.
                if ((respBuffer[respBufLen - 2] != 0x90) || (respBuffer[respBufLen - 1] != 0x00))
                {
                    throw new SCardException(string.Format("SCardTransmit(2) failed to retreive the expected APDU success result. Returned: SW1 = 0x{0:X2} ", respBuffer[respBufLen - 2]) + string.Format(" SW2 = 0x{0:X2}", respBuffer[respBufLen - 1]) , SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR);
                }

                // respBufLen here still counts the two status bytes, so 21 data bytes make a reply
                // of at least 23 bytes.
                if (respBufLen < 23)
                {
                    throw new SCardException("SCardTransmit(2) did not return the minimum number of expected bytes", SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR);
                }

                // The serial number is taken from the 8 bytes at offsets 13 to 20 of the reply.
                // That is why at least 21 data bytes are required. Continuing the example of 45
                // data bytes, the reply is 47 bytes long and bytes 13..20 become the serial.
                Array.Copy(respBuffer, 13, serialNumBuffer, 0, 8);

                // ByteArrayToHexString is given the 8 copied bytes and an empty string argument;
                // its output becomes the serial string.
                serNumStr = serialNumBuffer.ByteArrayToHexString("");
            }
            catch (Exception ex)
            {
                string logStr = string.Empty;

                if (ex.GetType() == typeof(SCardException))
                {
                    logStr = string.Format("WinSCard Exception occurred: {0}", ex.Message);
                    retCode = ((SCardException)ex).returnCode;
                }
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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
            finally
            {
                // Assigning in finally satisfies the out-parameter rule on every path, including
                // after a caught exception.
                outSerialNumber = serNumStr;
            }

            return retCode;
        }

        #endregion


        #region GEMSAFE helper functions

        /// <summary>
        /// Selects the card application and then sends an ISO 7816 VERIFY for the user or admin
        /// PIN, decoding the status words into a return code and a retry count. Every change and
        /// unblock sequence in this class calls it first, and sometimes again after the PIN
        /// command, so the card is in a verified state before file selects follow.
        /// </summary>
        private SCardFunctionReturnCodes GEMSAFEVerifyPin(nint hndl, SCARD_IO_REQUEST pioSendPci, APDUPIN options, string pin, ref int retries)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            string userType = string.Empty;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(pin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                HSAPDUCONT apduResults = new();
                // Data for a select-by-name command, sent as-is with P1 0x04.
                byte[] selFileReqData = [ 0xa0, 0x00, 0x00, 0x00, 0x18, 0x0a, 0x00, 0x00, 0x01, 0x63, 0x42, 0x00 ];
                // An 8-byte VERIFY data field. The PIN is copied in from the left and the rest
                // stays zero.
                byte[] reqBuf = new byte[8];
                byte P1 = 0x00;
                byte P2 = 0x01;
                byte Lc = (byte)selFileReqData.Length;
                uint respBufLen = 0;

                // Any flag value above 0x0F is rejected before the card is contacted.
                if ((int)options > 0x0F)
                {
                    throw new SCardException("The supplied options flags are invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // USER is tested before ADMIN, so if both flags are set the user reference (P2
                // 0x01) is used. If neither is set, P2 keeps its initial 0x01 and userType stays
                // empty in the log messages.
                if (options.HasFlag(APDUPIN.USER))
                {
                    P2 = 0x01;
                    userType = "USER";
                }
                else if (options.HasFlag(APDUPIN.ADMIN))
                {
                    P2 = 0x02;
                    userType = "SO (ADMIN)";
                }

                retries = -1;

                // The select is skipped only when LOGIN is set. None of the calls in this class
                // set LOGIN, so here it always runs and puts the application back in context
                // before VERIFY.
                if (!options.HasFlag(APDUPIN.LOGIN))
                {
                    // first of all, switch to the GEMSAFE application within the smart card

                    retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x04, 0x00, Lc, selFileReqData, 0x00, ref apduResults, ref respBufLen);
                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException("SendSelectFileAPDU failed", retCode);
                    }

                    if (apduResults.sw1 != 0x90 || apduResults.sw2 != 0x00)
                    {
                        throw new SCardException("Failed to initialize GEMSAFE Applet for Gemalto Smart Card", SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                    }
                }

                // now, pass in the supplied pin number for validation with a maximum of 8 bytes

                reqBuf.Fill(0);

                // The PIN is copied as ASCII, one byte per character. For example, "1234" becomes
                // 31 32 33 34 00 00 00 00. A PIN of more than 8 characters makes this copy throw,
                // and the caller gets SCARD_E_UNEXPECTED.
                Array.Copy(Encoding.ASCII.GetBytes(pin), reqBuf, pin.Length);

                // VERIFY is sent with P1 0x00 and P2 choosing the PIN reference: 0x01 for user,
                // 0x02 for admin.
                retCode = ISO7816.SendVerifyAPDU(hndl, pioSendPci, 0x00, P1, P2, (ushort)reqBuf.Length, reqBuf, 0x00, ref apduResults, ref respBufLen);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendVerifyAPDU failed", retCode);
                }

                // ISO 7816 status 63 Cx means the check failed with x tries left. For example, 63
                // C2 gives retries = 2 and SCARD_W_WRONG_CHV.
                if ((apduResults.sw1 == 0x63) && ((apduResults.sw2 & 0xF0) == 0xC0))
                {
                    retries = apduResults.sw2 & 0x0F;
                    retCode = SCardFunctionReturnCodes.SCARD_W_WRONG_CHV;

                    throw new SCardException("Failed to validate the Smart Card Pin for user '" + userType + "'. Retry Count: " + retries.ToString(), retCode);
                }

                // 69 83 and 69 84 are treated as the PIN being blocked, so retries is forced to 0.
                if (apduResults.sw1 == 0x69 && (apduResults.sw2 == 0x83 || apduResults.sw2 == 0x84))
                {
                    retries = 0;
                    retCode = SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED;

                    throw new SCardException("Failed to validate the Smart Card Pin for user '" + userType + "'. Card is blocked as PIN retry attempts are exhausted", retCode);
                }
                else if (apduResults.sw1 == 0x90 && apduResults.sw2 == 0x00)
                {
                    // On success the retry count is reported as 3; the card's real counter is not
                    // read here.
                    retries = 3;
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Debug("Successfully validated the Smart Card Pin for user '" + userType + "'. Retry Count: " + retries.ToString(), retCode);
                }
                else
                {
                    // Any other status word is reported as SCARD_F_COMM_ERROR, and the message
                    // includes SW1 and SW2.
                    retCode = SCardFunctionReturnCodes.SCARD_F_COMM_ERROR;
                    throw new SCardException(string.Format("VERIFY APDU call returned unexpected results, SW1 0x{0:X2} ", apduResults.sw1) + string.Format(" SW2 0x{0:X2}", apduResults.sw2), retCode);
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
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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
        /// Changes the user PIN in a fixed sequence: verify the current PIN, select the auth data
        /// file and then the PIN file, read 238 bytes of the PIN file, verify again, reselect, send
        /// CHANGE REFERENCE DATA, reselect, and finally verify the new PIN up to twice. If any step
        /// fails, the steps after it are not sent, so a failure part-way can leave the card with
        /// either PIN.
        /// </summary>
        private SCardFunctionReturnCodes GEMSAFEChangeUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string userPin, string newUserPin)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            const APDUPIN pinType = APDUPIN.USER;
            // Shared by every verify call in the sequence; the count is not passed back to the
            // caller.
            int retries = -1;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(userPin) || string.IsNullOrWhiteSpace(newUserPin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, pinType, userPin, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerifyPin failed", retCode);
                }

                byte[] fileContents = null;
                uint fileSize = 0;
                // 16 zero bytes used as the select data, with Lc given as 0x08 or as the buffer
                // length depending on the call.
                byte[] authDataReqBuf = new byte[0x10];
                byte[] selPinFileReqData = [ 0x16, 0x00, 0x00, 0x02 ];
                // 16 bytes of PIN data: the current PIN in bytes 0 to 7 and the new PIN in bytes 8
                // to 15, each padded with zeros.
                byte[] pinDataReqBuf = new byte[0x10];
                uint respBufLen = 0;

                // clear out the APDU buffers for use

                authDataReqBuf.Fill(0);
                pinDataReqBuf.Fill(0);

                HSAPDUCONT apduResults = new();

                // first, select the file used to store the PIN information

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataReqBuf, 0x00, ref apduResults, ref respBufLen);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("HSSendSelectFileAPDU(1) failed", retCode);
                }

                // next, select the PIN file. This shouldn't fail. If it's already selected, the secondary
                // instruction will generate a failure result (usually SCARD_E_SHARING_VIOLATION)

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x08, 0x0c, (ushort)selPinFileReqData.Length, selPinFileReqData, 0x00, ref apduResults, ref respBufLen);

                // A failed transmit whose status is 67 00 (wrong length) is treated as success.
                // Any other failure aborts the sequence.
                if ( (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00) ) 
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered(1) SW1 0x67 SW2 0x00. Ignoring as command is likely to have completed successfully.");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("HSSendSelectFileAPDU(2) failed", retCode);
                }

                // Even when the transmit succeeds, the status word must be 90 00 or 67 00.
                if ((apduResults.sw1 != 0x90 || apduResults.sw2 != 0x00) && (apduResults.sw1 != 0x67 || apduResults.sw2 != 0x00))
                {
                    throw new SCardException(string.Format("HSSendSelectFileAPDU call returned unexpected results: SW1 0x{0:X2} ", apduResults.sw1) + string.Format("SW2 {0:X2} ", apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                }

                // now that we have the file selected, we need to read binary from the file for 238 bytes. We 
                // shouldn't need any authenticated APDUs for this instruction as the READ access control setting
                // should be set to NEVER when the smart card is initialised.

                retCode = ISO7816.SendReadBinaryAPDUToMemory(hndl, pioSendPci, 0x00, 0x00, 0x00, 238, out fileContents, out fileSize);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendReadBinaryAPDUToMemory(2) failed", retCode);
                }

                if (apduResults.sw1 != 0x90 && apduResults.sw2 != 0x00)
                {
                    throw new SCardException(string.Format("HSSendReadBinaryAPDUToMemory call returned unexpected results: SW1 0x{0:X2} ", apduResults.sw1) + string.Format("SW2 {0:X2} ", apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                }

                // now we need to verify the user pin to get access to change it

                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, pinType | APDUPIN.PIN_CHANGE, userPin, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerifyPin(2) failed", retCode);
                }

                // next, re-select the PIN file

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataReqBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)  && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered SW1 0x67 SW2 0x00. Ignoring as pin may have changed");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(3) failed", retCode);
                }


                // work out where to write the plain text for the new pin

                Array.Copy(Encoding.ASCII.GetBytes(userPin), pinDataReqBuf, userPin.Length);
                Array.Copy(Encoding.ASCII.GetBytes(newUserPin), 0, pinDataReqBuf, 8, newUserPin.Length);

                // now send the change pin APDU

                retCode = ISO7816.SendAPDU(hndl, pioSendPci, 0x00, 0x24, 0x00, 0x01, (ushort)pinDataReqBuf.Length, pinDataReqBuf, 0x00, ref apduResults, ref respBufLen);
                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered SW1 0x67 SW2 0x00. Ignoring as pin may have changed");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendAPDU(1) failed", retCode);
                }

                // A status of 90 00 or 67 00 is treated as the PIN having changed. Any other
                // status word ends the sequence with SCARD_F_COMM_ERROR.
                if ((apduResults.sw1 != 0x90 || apduResults.sw2 != 0x00) && (apduResults.sw1 != 0x67 || apduResults.sw2 != 0x00))
                {
                    throw new SCardException(string.Format("HSSendAPDU call returned unexpected results: SW1 0x{0:X2} ", apduResults.sw1) + string.Format("SW2 {0:X2} ", apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                }

                // re-select the auth data file

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, (ushort)authDataReqBuf.Length, authDataReqBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered SW1 0x67 SW2 0x00. Ignoring as pin may have changed");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(4) failed", retCode);
                }

                // now re-validate the user pin to ensure it wirked. This may take two attempts
                // (apparently)

                for (int i = 0; i < 2; i++)
                {
                    // This verify uses the new PIN. A wrong-PIN status here means the change did
                    // not take effect, and it ends the method with the code from the verify.
                    retCode = GEMSAFEVerifyPin(hndl, pioSendPci, pinType | APDUPIN.PIN_CHANGE, newUserPin, ref retries);

                    if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException("GEMSAFEVerifyPin(3) failed", retCode);
                    }

                    // re-select the Auth Data File to verify that it is accessible now

                    retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataReqBuf, 0x00, ref apduResults, ref respBufLen);

                    if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                        LogManager.GetCurrentClassLogger()?.Warn("Encountered SW1 0x67 SW2 0x00. Ignoring as pin may have changed");
                        break;
                    }
                    else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(string.Format("SendSelectFileAPDU(5) call returned unexpected results: SW1 0x{0:X2} ", apduResults.sw1) + string.Format("SW2 {0:X2} ", apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                    }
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
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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
        /// Changes the admin PIN. The sequence is: verify the current admin PIN, select the auth
        /// data file, send CHANGE REFERENCE DATA for reference 0x02, reselect, verify the new admin
        /// PIN, and reselect once more. If the new-PIN verify fails, the caller gets that failure
        /// even when the change itself was accepted.
        /// </summary>
        private SCardFunctionReturnCodes GEMSAFEChangeAdminPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            const APDUPIN pinType = APDUPIN.ADMIN;
            int retries = -1;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(adminPin) || string.IsNullOrWhiteSpace(newAdminPin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // authDataBuf is zero-filled select data; pinDataBuf receives the old admin PIN in
                // bytes 0 to 7 and the new admin PIN in bytes 8 to 15.
                byte[] authDataBuf = new byte[0x10];
                byte[] pinDataBuf = new byte[0x10];
                HSAPDUCONT apduResults = new();
                uint respBufLen = 0;

                authDataBuf.Fill(0);
                pinDataBuf.Fill(0);

                // Authenticates as admin (P2 0x02) and reselects the application before the change
                // command.
                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, pinType, adminPin, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerifyPin(1) failed", retCode);
                }

                // first, select the auth data file

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataBuf, 0x00, ref apduResults, ref respBufLen);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(1) failed", retCode);
                }

                // copy the pins in the appropriate place in the APDU data

                Array.Copy(Encoding.ASCII.GetBytes(adminPin), pinDataBuf, adminPin.Length);
                Array.Copy(Encoding.ASCII.GetBytes(newAdminPin), 0, pinDataBuf, 8, newAdminPin.Length);

                // now send the change pin APDU

                retCode = ISO7816.SendAPDU(hndl, pioSendPci, 0x00, 0x24, 0x00, 0x02, (ushort)pinDataBuf.Length, pinDataBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered SW1 0x67 SW2 0x00. Ignoring as pin may have changed");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendAPDU(1) failed", retCode);
                }

                if ((apduResults.sw1 != 0x90 || apduResults.sw2 != 0x00) && (apduResults.sw1 != 0x67 || apduResults.sw2 != 0x00))
                {
                    throw new SCardException(string.Format("SendAPDU(1) call returned unexpected results: SW1 0x{0:X2} ", apduResults.sw1) + string.Format("SW2 {0:X2} ", apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                }

                // now, re-select the user pin file because the authentication data command causes
                // the user pin to become locked permanently

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, (ushort)authDataBuf.Length, authDataBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered(2) SW1 0x67 SW2 0x00. Ignoring as pin may have changed");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(2) failed", retCode);
                }

                // notes suggest that the smart card authdata is not properly initialised until
                // the ADMIN pin has been updated; so we need to validate the new pin at this
                // point. Doing so a second time does not return an error and appears to be
                // needed to fully validate and initialize smart card with new admin pin.
                // This appears to be related to issues with GEMSAFE applet and not the underlying
                // hardware or the gemalto software.

                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, pinType | APDUPIN.PIN_CHANGE, newAdminPin, ref retries);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerifyPin(1) failed", retCode);
                }

                // now re-select the auth data file

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered(3) SW1 0x67 SW2 0x00. Ignoring as command is likely to have completed successfully.");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(3) failed", retCode);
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
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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
        /// Resets the user PIN with the admin PIN. The sequence is: verify admin, select the auth
        /// data file, send RESET RETRY COUNTER with the admin PIN and the new PIN, reselect, verify
        /// admin again, and reselect once more. Each step must succeed, with 67 00 tolerated on the
        /// command and the later selects, before the next step is sent.
        /// </summary>
        private SCardFunctionReturnCodes GEMSAFEUnblockPin(nint hndl, SCARD_IO_REQUEST pioSendPci, APDUPIN options, string adminPin, string newUnblockPin)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            // Receives the retry counts from both admin verifies; it is never returned to the
            // caller.
            int retries = 0;

            try
            {
                if (hndl == IntPtr.Zero || pioSendPci == null || string.IsNullOrWhiteSpace(adminPin) || string.IsNullOrWhiteSpace(newUnblockPin))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                byte[] authDataBuf = new byte[0x10];
                byte[] pinDataBuf = new byte[0x10];
                HSAPDUCONT apduResults = new();
                uint respBufLen = 0;

                authDataBuf.Fill(0);
                pinDataBuf.Fill(0);

                // verify the current admin pin

                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, APDUPIN.ADMIN, adminPin, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerify(1) failed", retCode);
                }

                // select the authentication data file

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataBuf, 0x00, ref apduResults, ref respBufLen);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(1) failed", retCode);
                }

                // copy the admin and new pins into the APDU pin data buffer

                Array.Copy(Encoding.ASCII.GetBytes(adminPin), pinDataBuf, adminPin.Length);
                Array.Copy(Encoding.ASCII.GetBytes(newUnblockPin), 0, pinDataBuf, 8, newUnblockPin.Length);

                // send the APDU instruction

                retCode = ISO7816.SendAPDU(hndl, pioSendPci, 0x00, 0x2c, 0x00, 0x01, (ushort)pinDataBuf.Length, pinDataBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered(1) SW1 0x67 SW2 0x00. Ignoring as instruction may have completed successfully.");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendAPDU(1) failed", retCode);
                }

                // The reset counts as done on 90 00 or 67 00. Any other status word ends the
                // method with SCARD_F_COMM_ERROR.
                if ((apduResults.sw1 != 0x90 || apduResults.sw2 != 0x00) && (apduResults.sw1 != 0x67 || apduResults.sw2 != 0x00))
                {
                    throw new SCardException(string.Format("SendAPDU(1) call returned unexpected results: SW1 0x{0:X2} ", apduResults.sw1) + string.Format("SW2 {0:X2} ", apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                }

                // at this point, the Pin unblock has been completed, however, some issue with GEMSAFE
                // means that it still needs revalidating which can be done by verifying the admin pin
                // and then authentication or pin files. The reason for doing so this way is because
                // the smart cards don't seem to have a way to validate the new administrator pin,
                // even though the pin has been changed

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, (ushort)authDataBuf.Length, authDataBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered(2) SW1 0x67 SW2 0x00. Ignoring as command is likely to have completed successfully.");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(2) failed", retCode);
                }

                // validate the admin pin

                retCode = GEMSAFEVerifyPin(hndl, pioSendPci, APDUPIN.ADMIN, adminPin, ref retries);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GEMSAFEVerify(2) failed", retCode);
                }

                // select the authentication data file again, this time verifying the smart card allows access

                retCode = ISO7816.SendSelectFileAPDU(hndl, pioSendPci, 0x00, 0x02, 0x00, 0x08, authDataBuf, 0x00, ref apduResults, ref respBufLen);

                if ((retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS) && (apduResults.sw1 == 0x67) && (apduResults.sw2 == 0x00))
                {
                    retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    LogManager.GetCurrentClassLogger()?.Warn("Encountered(3) SW1 0x67 SW2 0x00. Ignoring as command is likely to have completed successfully.");
                }
                else if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendSelectFileAPDU(3) failed", retCode);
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
                else if (ex.GetType() == typeof(CryptoAPIException))
                {
                    logStr = string.Format("CryptoAPI Exception occurred: {0}", ex.Message);

                    if (retCode == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        retCode = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    }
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

        #endregion

    }

    #endregion
}
