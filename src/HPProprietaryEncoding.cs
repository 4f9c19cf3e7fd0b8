namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Maps the two byte proprietary encoding prefix to a Windows encoding
    /// </summary>
    public class HPProprietaryEncoding
    {
        /// <summary>
        /// Each key is the hyphenated hex text that BitConverter.ToString makes from the first two
        /// bytes, for example bytes 0x00 0x4E become "00-4E".
        /// </summary>
        private const string Latin2Bytes = "00-4E";
        private const string Latin5Bytes = "00-AE";
        private const string LatinCyrillicBytes = "01-4E";
        private const string Utf8Bytes = "FD-E8";
        private const string USUnicodeBytes = "02-4E";
        private const string Kana8Bytes = "01-0B";
        private const string OEBytes = "00-0E";
        private const string Roman8Bytes = "01-15";

        /// <summary>
        /// Prefix bytes to Windows encoding
        /// </summary>
        private static readonly Dictionary<string, Encoding> encodingBytesToWindowsEncoding = new Dictionary<string, Encoding>
        {
            { Kana8Bytes, Encoding.Default },
            { Latin2Bytes, Encoding.GetEncoding(28592) },
            { Latin5Bytes, Encoding.GetEncoding(28599) },
            { LatinCyrillicBytes, Encoding.GetEncoding(28595) },
            { OEBytes, Encoding.Default },
            { Roman8Bytes, Encoding.Default },
            { USUnicodeBytes, Encoding.Unicode },
            { Utf8Bytes, Encoding.UTF8 }
        };

        /// <summary>
        /// Checks whether the bytes start with a known encoding prefix
        /// </summary>
        /// <param name="bytes">the octet string bytes</param>
        /// <returns>true when the prefix is known</returns>
        public static bool IsProprietaryEncoding(byte[] bytes)
        {
            // Needs at least two bytes, so null, empty and one-byte values count as having no
            // prefix.
            return bytes != null && bytes.Length >= 2 && encodingBytesToWindowsEncoding.ContainsKey(BitConverter.ToString(bytes, 0, 2));
        }

        /// <summary>
        /// Gets the Windows encoding for the prefix, or the default encoding
        /// </summary>
        /// <param name="bytes">the octet string bytes</param>
        /// <returns>the encoding</returns>
        public static Encoding GetWindowsEncoding(byte[] bytes)
        {
            Encoding encoding;
            // The prefix check also guards the two-byte read, so short arrays never reach
            // BitConverter.
            if (!IsProprietaryEncoding(bytes) || !encodingBytesToWindowsEncoding.TryGetValue(BitConverter.ToString(bytes, 0, 2), out encoding))
            {
                encoding = Encoding.Default;
            }

            return encoding;
        }
    }
}
