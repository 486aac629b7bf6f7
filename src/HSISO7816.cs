using System;
using HSWinSCard;
using NLog;

namespace HSISO7816
{
    #region ISO7816 types

    /// <summary>
    /// Which PIN a command is for, and how it is sent.
    /// </summary>
    [Flags]
    public enum APDUPIN
    {
        USER = 0x01,
        ADMIN = 0x02,
        LOGIN = 0x04,
        PIN_CHANGE = 0x08
    }

    /// <summary>
    /// The status words of the last response APDU.
    /// </summary>
    public struct HSAPDUCONT
    {
        public byte sw1;
        public byte sw2;
    }

    #endregion


    #region ISO7816 class

    /// <summary>
    /// Builds short ISO 7816 command APDUs and sends them through WinSCard. The status words are
    /// handed back for the caller to judge; the returned code is the transmit's.
    /// </summary>
    public static class ISO7816
    {
        // 256 data bytes, then SW1 and SW2
        private const int MaxResponseLength = 0x102;

        #region APDU commands

        /// <summary>
        /// Sends CLA INS P1 P2, then Lc and the first lc bytes of data when lc is above 0, then Le
        /// when le is above 0. results receives SW1 and SW2, respLen the length of the response.
        /// </summary>
        public static SCardFunctionReturnCodes SendAPDU(nint hCard, SCARD_IO_REQUEST pioSendPci, byte cla, byte ins, byte p1, byte p2, ushort lc, byte[] data, ushort le, ref HSAPDUCONT results, ref uint respLen)
        {
            return SendAPDU(hCard, pioSendPci, cla, ins, p1, p2, lc, data, le, new byte[MaxResponseLength], ref results, ref respLen);
        }

        /// <summary>
        /// Sends SELECT FILE (0xA4).
        /// </summary>
        public static SCardFunctionReturnCodes SendSelectFileAPDU(nint hCard, SCARD_IO_REQUEST pioSendPci, byte cla, byte p1, byte p2, ushort lc, byte[] data, ushort le, ref HSAPDUCONT results, ref uint respLen)
        {
            return SendAPDU(hCard, pioSendPci, cla, 0xA4, p1, p2, lc, data, le, ref results, ref respLen);
        }

        /// <summary>
        /// Sends VERIFY (0x20).
        /// </summary>
        public static SCardFunctionReturnCodes SendVerifyAPDU(nint hCard, SCARD_IO_REQUEST pioSendPci, byte cla, byte p1, byte p2, ushort lc, byte[] data, ushort le, ref HSAPDUCONT results, ref uint respLen)
        {
            return SendAPDU(hCard, pioSendPci, cla, 0x20, p1, p2, lc, data, le, ref results, ref respLen);
        }

        /// <summary>
        /// Sends READ BINARY (0xB0) for le bytes. data receives the bytes read, without the status
        /// words, so any status but 90 00 is returned as SCARD_F_COMM_ERROR; data is null on failure.
        /// </summary>
        public static SCardFunctionReturnCodes SendReadBinaryAPDUToMemory(nint hCard, SCARD_IO_REQUEST pioSendPci, byte cla, byte p1, byte p2, ushort le, out byte[] data, out uint dataLen)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            byte[] respBuffer = new byte[MaxResponseLength];
            byte[] fileData = null;
            HSAPDUCONT apduResults = new();
            uint respBufLen = 0;

            try
            {
                retCode = SendAPDU(hCard, pioSendPci, cla, 0xB0, p1, p2, 0, null, le, respBuffer, ref apduResults, ref respBufLen);

                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SendAPDU failed", retCode);
                }

                if (apduResults.sw1 != 0x90 || apduResults.sw2 != 0x00)
                {
                    throw new SCardException(string.Format("READ BINARY APDU call returned unexpected results: SW1 0x{0:X2} SW2 0x{1:X2}", apduResults.sw1, apduResults.sw2), SCardFunctionReturnCodes.SCARD_F_COMM_ERROR);
                }

                fileData = respBuffer[..(int)(respBufLen - 2)];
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
                data = fileData;
                dataLen = (uint)(fileData?.Length ?? 0);
            }

            return retCode;
        }

        #endregion


        #region Helper functions

        /// <summary>
        /// Builds and transmits the command APDU, with the response read into respBuffer.
        /// </summary>
        private static SCardFunctionReturnCodes SendAPDU(nint hCard, SCARD_IO_REQUEST pioSendPci, byte cla, byte ins, byte p1, byte p2, ushort lc, byte[] data, ushort le, byte[] respBuffer, ref HSAPDUCONT results, ref uint respLen)
        {
            SCardFunctionReturnCodes retCode = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (hCard == IntPtr.Zero || pioSendPci == null || (lc > 0 && data == null))
                {
                    throw new SCardException("One or more calling arguments is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // the header, then Lc and the data when there is any, then Le when one is asked for

                byte[] reqBuffer = new byte[4 + (lc > 0 ? 1 + lc : 0) + (le > 0 ? 1 : 0)];

                reqBuffer[0] = cla;
                reqBuffer[1] = ins;
                reqBuffer[2] = p1;
                reqBuffer[3] = p2;

                if (lc > 0)
                {
                    reqBuffer[4] = (byte)lc;
                    Array.Copy(data, 0, reqBuffer, 5, lc);
                }

                if (le > 0)
                {
                    reqBuffer[^1] = (byte)le;
                }

                respLen = (uint)respBuffer.Length;

                retCode = WinSCard.SCardTransmit(hCard, pioSendPci, reqBuffer, (uint)reqBuffer.Length, null, respBuffer, ref respLen);
                if (retCode != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("SCardTransmit failed", retCode);
                }

                // the status words are the last two bytes of the response

                results.sw1 = respBuffer[respLen - 2];
                results.sw2 = respBuffer[respLen - 1];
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

        #endregion
    }

    #endregion
}
