namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using NetToolWorks.Snmp;

    /// <summary>
    /// An SNMP octet string that may carry a two byte proprietary encoding prefix
    /// </summary>
    public class HPProprietaryOctetString
    {
        /// <summary>
        /// Number of leading bytes that identify the encoding
        /// </summary>
        private const int EncodingBytesCount = 2;

        /// <summary>
        /// The string bytes without the encoding prefix
        /// </summary>
        private byte[] encodedBytes;

        /// <summary>
        /// The encoding of the string bytes
        /// </summary>
        private Encoding encoding = Encoding.Default;

        /// <summary>
        /// The object identifier of the SNMP variable
        /// </summary>
        private string objectIdentifier = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="HPProprietaryOctetString"/> class.
        /// </summary>
        /// <param name="ntwOctetString">the NTW octet string variable</param>
        private HPProprietaryOctetString(SnmpOctetStringVariable ntwOctetString)
        {
            objectIdentifier = ntwOctetString.ObjectIdentifier;

            // Works on a copy so the variable's own byte array is never changed.
            byte[] bytes = new byte[ntwOctetString.ValueByteArray.Length];
            ntwOctetString.ValueByteArray.CopyTo(bytes, 0);

            // Bytes with no known prefix decode with the system default ANSI encoding.
            encoding = HPProprietaryEncoding.GetWindowsEncoding(bytes);

            // Two prefix bytes are stripped, plus one more when the value ends in a zero byte, so
            // the terminator never reaches the decoded text.
            int strippedCount = EncodingBytesCount;
            if (ByteArrayIsNullTerminated(ntwOctetString.ValueByteArray))
            {
                strippedCount++;
            }

            if (HPProprietaryEncoding.IsProprietaryEncoding(bytes))
            {
                // Keeps the bytes after the prefix, minus any terminator. Example: 6 bytes with a
                // known prefix and a trailing 0 keep bytes 2 to 4, which is 3 bytes.
                encodedBytes = new List<byte>(bytes).GetRange(EncodingBytesCount, ntwOctetString.ValueByteArray.Length - strippedCount).ToArray();
                return;
            }

            // Without a known prefix the whole array is kept as it is, trailing zero byte
            // included.
            encodedBytes = bytes;
        }

        /// <summary>
        /// Creates an instance from an NTW octet string variable
        /// </summary>
        /// <param name="ntwOctetString">the NTW octet string variable</param>
        /// <returns>the proprietary octet string</returns>
        public static HPProprietaryOctetString Create(SnmpOctetStringVariable ntwOctetString)
        {
            if (ntwOctetString == null)
            {
                throw new ArgumentNullException("ntwOctetString");
            }

            if (ntwOctetString.ObjectIdentifier == null)
            {
                throw new ArgumentNullException("ntwOctetString.ObjectIdentifier");
            }

            return new HPProprietaryOctetString(ntwOctetString);
        }

        /// <summary>
        /// Decodes the string bytes
        /// </summary>
        /// <returns>the decoded string</returns>
        public override string ToString()
        {
            return encoding.GetString(encodedBytes);
        }

        /// <summary>
        /// Compares bytes, encoding and object identifier
        /// </summary>
        /// <param name="obj">the other object</param>
        /// <returns>true when equal</returns>
        public override bool Equals(object obj)
        {
            HPProprietaryOctetString other = obj as HPProprietaryOctetString;
            if (other == null)
            {
                return false;
            }

            return BytesAreEqual(other) && EncodingsAreEqual(other) && IdentifiersAreEqual(other);
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>the hash code</returns>
        public override int GetHashCode()
        {
            // The hex form of the bytes is hashed so that equal contents give equal hashes,
            // matching the comparison Equals uses.
            return objectIdentifier.GetHashCode() ^ BitConverter.ToString(encodedBytes).GetHashCode() ^ encoding.GetHashCode();
        }

        private static bool ByteArrayIsNullTerminated(byte[] bytes)
        {
            return bytes.Length > 0 && bytes[bytes.Length - 1] == 0;
        }

        private bool BytesAreEqual(HPProprietaryOctetString other)
        {
            return BitConverter.ToString(encodedBytes).Equals(BitConverter.ToString(other.encodedBytes));
        }

        private bool EncodingsAreEqual(HPProprietaryOctetString other)
        {
            // Reference comparison works because every encoding comes from the shared table or
            // Encoding.Default, so one prefix always gives the same instance.
            return ReferenceEquals(encoding, other.encoding);
        }

        private bool IdentifiersAreEqual(HPProprietaryOctetString other)
        {
            return string.Equals(objectIdentifier, other.objectIdentifier);
        }
    }
}
