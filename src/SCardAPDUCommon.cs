using HSWinSCard;

namespace HSSCardISO7816
{
    #region SCardAPDUCommon class

    /// <summary>
    /// The PIN and serial number calls that a card's APDU class implements. Each one returns its
    /// status as a code and never throws.
    /// </summary>
    public abstract class SCardAPDUCommon
    {
        #region Abstract

        /// <summary>
        /// Verifies the user PIN; retries receives the tries left as the card reports them.
        /// </summary>
        public abstract SCardFunctionReturnCodes VerifyUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string pinNumber, ref int retries);

        /// <summary>
        /// Verifies the administrator PIN; retries receives the tries left as the card reports them.
        /// </summary>
        public abstract SCardFunctionReturnCodes VerifyAdminPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, ref int retries);

        /// <summary>
        /// Changes the user PIN from currentPin to newPin.
        /// </summary>
        public abstract SCardFunctionReturnCodes ChangeUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string currentPin, string newPin);

        /// <summary>
        /// Changes the administrator PIN from adminPin to newAdminPin.
        /// </summary>
        public abstract SCardFunctionReturnCodes ChangeAdminPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newAdminPin);

        /// <summary>
        /// Unblocks the user PIN with the administrator PIN and sets it to newUserPin.
        /// </summary>
        public abstract SCardFunctionReturnCodes UnblockUserPin(nint hndl, SCARD_IO_REQUEST pioSendPci, string adminPin, string newUserPin);

        /// <summary>
        /// Reads the card's serial number as hex digits; outSerialNumber is null on failure.
        /// </summary>
        public abstract SCardFunctionReturnCodes GetSerialNumber(nint hndl, SCARD_IO_REQUEST pioSendPci, out string outSerialNumber);

        #endregion
    }

    #endregion
}
