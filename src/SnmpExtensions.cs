using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using static GalneVex.NetLibDeviceCredentials;
using NetToolWorks.Snmp;

namespace GalneVex
{
    /// <summary>
    /// Conversions between SNMP varbind values and text in both directions, plus mapping of
    /// credential protocol enums onto NetToolWorks algorithm enums.
    /// </summary>
    public static class SnmpExtensions
	{
        /// <summary>
        /// Converts SnmpVariable to a string of the specified type.
        /// </summary>
        /// <param name="variable">SnmpVariable to convert.</param>
        /// <param name="type">Type to convert into.</param>
        /// <returns>String representation of the input value.</returns>
        /// <example>
        /// SnmpVariable varable = pdu[0];
        /// string s = variable.ToString(SnmpOidType.IntegerString);
        /// </example>
		public static string ToString(this SnmpVariable variable, SnmpOidType type)
		{
		    // null means no typed conversion applied. Every case sets val only for OctetString
		    // variables, so any other variable type falls through to the default handling below.
		    string val = null;
            // Each typed conversion applies only to OctetString variables. Any other variable type
            // falls to the handling below.
            switch (type)
            {
                case SnmpOidType.HexString:
                    if (variable.Type == SnmpVariableType.OctetString)
                    {
                        // convert true bytes to hex string
                        val = BitConverter.ToString((variable as SnmpOctetStringVariable).ValueByteArray);
                        // BitConverter yields "0A-FF"; removing the dashes gives "0AFF".
                        val = val.Replace("-", string.Empty);
                    }
                    break;
                case SnmpOidType.IntegerString:
                    if (variable.Type == SnmpVariableType.OctetString)
                    {
                        // Convert from 4 byte address to formatted string
                        var decoded = new byte[4];
                        var octet = (variable as SnmpOctetStringVariable);
                        // Only the first 4 bytes are used and shorter values are left-padded, e.g.
                        // {0x01,0x02} becomes {0,0,1,2} and reads as 258. An empty octet string
                        // reads as 0.
                        var len = Math.Min(octet.ValueByteArray.Length, decoded.Length);
                        // pad with *leading* zeros to have exactly 4 bytes, and copy leading bytes first
                        Array.Copy(octet.ValueByteArray, 0, decoded, decoded.Length - len, len);
                        // The bytes are big-endian. Reading them in host order and then converting
                        // gives the same number on either host byte order.
                        var ival = BitConverter.ToInt32(decoded, 0);
                        // Endian fixup
                        ival = IPAddress.NetworkToHostOrder(ival);
                        val = ival.ToString(CultureInfo.InvariantCulture);
                    }
                    break;
                case SnmpOidType.RealNumberString:
                    if (variable.Type == SnmpVariableType.OctetString)
                    {
                        var octet = (variable as SnmpOctetStringVariable);
                        var decoded = new byte[4];
                        var len = Math.Min(octet.ValueByteArray.Length, decoded.Length);
                        // pad with *leading* zeros to have exactly 4 bytes, and copy leading bytes first
                        Array.Copy(octet.ValueByteArray, 0, decoded, decoded.Length - len, len);
                        // Endian fixup
                        Array.Reverse(decoded);
                        // The bytes arrive big-endian, and the reversal makes BitConverter read
                        // them as a little-endian single, e.g. {0x3F,0x80,0,0} gives 1.
                        var rval = BitConverter.ToSingle(decoded, 0);
                        val = rval.ToString(CultureInfo.InvariantCulture);
                    }
                    break;
				case SnmpOidType.HPProprietaryOctetString:
					if (variable.Type == SnmpVariableType.OctetString) {
						val = HPProprietaryOctetString.Create(variable as SnmpOctetStringVariable).ToString();
					}
					break;
            }
            // Also reached for OctetString values whose conversion produced nothing and for
            // SnmpOidType values with no case above.
            if (val == null)
            {
                // String didn't get caught above
                if (variable.Type == SnmpVariableType.NoSuchInstance ||
                    variable.Type == SnmpVariableType.NoSuchObject)
                {
                    // escape key word to avoid false positive value string matching
                    val = variable.Type.ToString();
                }
                else
                {
                    val = variable.ToString(); // Default to the ToString() in SnmpVariable
                }
            }

            return val;
		}


        /// <summary>
        /// Convert each SnmpVariable in collection to its string representation and append together.
        /// </summary>
        /// <param name="collection">SNMP varbind list to convert.</param>
        /// <returns>Concatenation of value strings.</returns>
        public static string ToValueString(this SnmpVariableCollection collection)
        {
            var combinedValue = string.Empty;
            foreach (SnmpVariable result in collection)
            {
                // Each entry becomes "oid:value" plus a newline, using the variable's default text
                // rather than a typed conversion. An empty collection gives an empty string.
                combinedValue += result.ObjectIdentifier + ":" + result +
                                 Environment.NewLine;
            }
            return combinedValue;
        }

        /// <summary>
        /// Inverse of the IntegerString read: the minimal big-endian encoding. Examples: "258"
        /// gives {0x01,0x02}, and "-1" keeps all 4 bytes because its top byte is non-zero. Throws
        /// SnmpSettingException when the text does not parse as an int.
        /// </summary>
        public static byte[] ToIntegerStringBytes(this string value)
        {
            var intval = 0;

            // Any text that int.TryParse rejects, including null, throws before encoding.
            if (!int.TryParse(value, out intval))
            {
                throw new SnmpSettingException("Invalid integer string (" + value + ")");
            }

            // make val conform to network byte order, if it already doesn't
            intval = IPAddress.HostToNetworkOrder(intval);

            // After the reorder, index 0 holds the most significant byte on either host byte
            // order.
            var bytes = BitConverter.GetBytes(intval);

            var firstNonZeroByteIndex = Array.FindIndex(bytes, (entry) => entry != 0);
            if (firstNonZeroByteIndex < 0)
            {
                // Zero has no non-zero byte, so one byte is kept and the result is {0x00}, never
                // empty.
                firstNonZeroByteIndex = 3;
            }
            // Array is still in network-byte order. Move consecutive non-zero bytes to beginning
            Array.Copy(bytes, firstNonZeroByteIndex, bytes, 0, bytes.Length - firstNonZeroByteIndex);
            // Everything from the first non-zero byte onward is kept, including later zeros: 256
            // becomes {0x01,0x00}.
            Array.Resize(ref bytes, bytes.Length - firstNonZeroByteIndex);

            return bytes;
        }

        /// <summary>
        /// Encodes a 4-byte IEEE single in big-endian order, matching the RealNumberString read,
        /// e.g. "1" gives {0x3F,0x80,0,0}.
        /// </summary>
        public static byte[] ToRealNumberStringBytes(this string value)
        {
            var fval = 0.0f;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out fval))
            {
                throw new SnmpSettingException("Invalid integer string (" + value + ")");
            }

            var bytes = BitConverter.GetBytes(fval);

            // bitconverter is little endian, SNMP expcts big endian
            Array.Reverse(bytes);

            return bytes;
        }

        /// <summary>
        /// Two hex digits per byte, either case, e.g. "0aFF" gives {0x0A,0xFF}. Null, empty and
        /// odd-length input is rejected before any parsing.
        /// </summary>
        public static byte[] ToHexByteArray(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new SnmpSettingException("Value is null");
            }
            if (value.Length%2 > 0)
            {
                throw new SnmpSettingException("Hex string length is not an even number");
            }

            var bytes = new byte[value.Length/2];
            try
            {
                // Each pair of characters becomes one byte. Non-hex characters raise
                // FormatException, which is caught below.
                for (var i = 0; i < value.Length; i += 2)
                {
                    bytes[i/2] = Convert.ToByte(value.Substring(i, 2), 16);
                }
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException || e is FormatException)
            {
                throw new SnmpSettingException("Value must be an ASCII encoded hex string", e);
            }

            return bytes;
        }

		/// <summary>
		/// Null gives an empty string. Otherwise the result is uppercase, dash-separated hex of the
		/// 16-byte hash: 47 characters. Non-ASCII characters are hashed as '?' by the ASCII
		/// encoding.
		/// </summary>
		public static string ToMd5Hash(this string value) {
			if (value == null) {
				return string.Empty;
			}
			using (var md5 = MD5.Create()) 
			{
				// The output has the form "A1-B2-...".
				return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(value)));
			}
		}

	    /// <summary>
	    /// Uppercase with no separators, the same form ToString gives for HexString.
	    /// </summary>
	    public static string ToHexString(this byte[] array)
	    {
	        // Unlike ToMd5Hash, null is not mapped to an empty string, and BitConverter throws on
	        // it.
	        return BitConverter.ToString(array).Replace("-", "");
	    }

        #region EAP/NetToolWorks Conversion

        public static SnmpAuthenticationAlgorithm ToNtw(this SnmpV3AuthenticationProtocolType protocol)
        {
            // Any value not matched below maps to MD5.
            var v = SnmpAuthenticationAlgorithm.MD5;
            switch (protocol)
            {
                case SnmpV3AuthenticationProtocolType.MD5:
                    v = SnmpAuthenticationAlgorithm.MD5;
                    break;
                case SnmpV3AuthenticationProtocolType.SHA:
                    v = SnmpAuthenticationAlgorithm.SHA;
                    break;
            }
            return v;
        }

        public static SnmpPrivacyAlgorithm ToNtw(this SnmpV3PrivacyProtocolType protocol)
        {
            // Any value not matched below maps to Des.
            var v = SnmpPrivacyAlgorithm.Des;
            switch (protocol)
            {
                case SnmpV3PrivacyProtocolType.DES:
                    v = SnmpPrivacyAlgorithm.Des;
                    break;
                case SnmpV3PrivacyProtocolType.AES:
                    v = SnmpPrivacyAlgorithm.Aes;
                    break;
            }
            return v;
        }

        #endregion
	}
}
