using System;

namespace HSCryptoAPI
{
    #region CryptoAPIException class

    /// <summary>
    /// A failure reported by the cryptographic API.
    /// </summary>
    public class CryptoAPIException : Exception
    {
        public CryptoAPIException(string message) : base(message)
        {
        }
    }

    #endregion
}
