using System;

namespace HSUtils
{
    #region ByteArrayUtils class

    /// <summary>
    /// Extension methods for byte arrays.
    /// </summary>
    public static class ByteArrayUtils
    {
        /// <summary>
        /// Sets every byte of the buffer to value.
        /// </summary>
        public static void Fill(this byte[] buffer, byte value)
        {
            Array.Fill(buffer, value);
        }

        /// <summary>
        /// Writes each byte as two upper-case hex digits, joined by separator.
        /// </summary>
        public static string ByteArrayToHexString(this byte[] bytes, string separator)
        {
            return string.Join(separator, Array.ConvertAll(bytes, b => b.ToString("X2")));
        }
    }

    #endregion
}
