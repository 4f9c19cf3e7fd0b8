// Our own small replacement of the NetToolWorks SNMP library, written from the calls that
// GalneVex makes (see README). This file: the SNMP variable (varbind value) types.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace NetToolWorks.Snmp
{
    /// <summary>SMI value types; the names are shown to callers.</summary>
    public enum SnmpVariableType
    {
        Null,
        Integer,
        OctetString,
        ObjectIdentifier,
        IpAddress,
        Counter32,
        Gauge32,
        UnsignedInteger,
        TimeTicks,
        Opaque,
        NSAP,
        Counter64,
        NoSuchObject,
        NoSuchInstance,
        EndOfMibView
    }

    /// <summary>A varbind: an object identifier (dotted, no leading dot) and its value.</summary>
    public abstract class SnmpVariable
    {
        private readonly object value;

        internal SnmpVariable(string oid, SnmpVariableType type, object value)
        {
            if (oid != null) Ber.ParseOid(oid);
            ObjectIdentifier = oid?.TrimStart('.');
            Type = type;
            this.value = value;
        }

        public string ObjectIdentifier { get; }

        public SnmpVariableType Type { get; }

        /// <summary>The boxed value, or null for Null, NoSuchObject, NoSuchInstance and EndOfMibView.</summary>
        public object GetObjectValue()
        {
            return value;
        }

        /// <summary>The value as text, in the form the constructors take.</summary>
        public override string ToString()
        {
            switch (Type)
            {
                case SnmpVariableType.Null: return string.Empty;
                case SnmpVariableType.OctetString: return Encoding.Default.GetString((byte[])value);
                case SnmpVariableType.IpAddress: return new IPAddress((byte[])value).ToString();
                case SnmpVariableType.NSAP:
                case SnmpVariableType.Opaque: return BitConverter.ToString((byte[])value).Replace("-", string.Empty);
                case SnmpVariableType.NoSuchObject:
                case SnmpVariableType.NoSuchInstance:
                case SnmpVariableType.EndOfMibView: return Type.ToString();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal byte[] EncodeValue()
        {
            switch (Type)
            {
                case SnmpVariableType.Integer: return Ber.Integer((int)value);
                case SnmpVariableType.OctetString: return Ber.Tlv(0x04, (byte[])value);
                case SnmpVariableType.ObjectIdentifier: return Ber.Oid((string)value);
                case SnmpVariableType.IpAddress: return Ber.Tlv(0x40, (byte[])value);
                case SnmpVariableType.Counter32: return Ber.Unsigned((uint)value, 0x41);
                case SnmpVariableType.Gauge32:
                case SnmpVariableType.UnsignedInteger: return Ber.Unsigned((uint)value, 0x42);
                case SnmpVariableType.TimeTicks: return Ber.Unsigned((uint)value, 0x43);
                case SnmpVariableType.Opaque: return Ber.Tlv(0x44, (byte[])value);
                case SnmpVariableType.NSAP: return Ber.Tlv(0x45, (byte[])value);
                case SnmpVariableType.Counter64: return Ber.Unsigned((ulong)value, 0x46);
                case SnmpVariableType.NoSuchObject: return new byte[] { 0x80, 0 };
                case SnmpVariableType.NoSuchInstance: return new byte[] { 0x81, 0 };
                case SnmpVariableType.EndOfMibView: return new byte[] { 0x82, 0 };
                default: return new byte[] { 0x05, 0 };
            }
        }

        internal static SnmpVariable Decode(string oid, byte tag, byte[] content)
        {
            switch (tag)
            {
                case 0x02: return new SnmpIntegerVariable(oid, checked((int)Ber.DecodeInteger(content)));
                case 0x04: return new SnmpOctetStringVariable(oid, content);
                case 0x05: return new SnmpNullVariable(oid);
                case 0x06: return new SnmpObjectIdentifierVariable(oid, Ber.DecodeOid(content));
                case 0x40: return new SnmpIPAddressVariable(oid, content);
                case 0x41: return new SnmpCounter32Variable(oid, (uint)Ber.DecodeUnsigned(content));
                case 0x42: return new SnmpGauge32Variable(oid, (uint)Ber.DecodeUnsigned(content));
                case 0x43: return new SnmpTimeTicksVariable(oid, (uint)Ber.DecodeUnsigned(content));
                case 0x44: return new SnmpOpaqueVariable(oid, content);
                case 0x45: return new SnmpNSAPVariable(oid, content);
                case 0x46: return new SnmpCounter64Variable(oid, Ber.DecodeUnsigned(content));
                case 0x47: return new SnmpUnsignedIntegerVariable(oid, (uint)Ber.DecodeUnsigned(content));
                case 0x80: return new SnmpNoSuchObjectVariable(oid);
                case 0x81: return new SnmpNoSuchInstanceVariable(oid);
                case 0x82: return new SnmpEndOfMibViewVariable(oid);
                default: throw new SnmpException(string.Format("Unknown variable tag 0x{0:X2}", tag));
            }
        }

        internal static byte[] ParseHex(string text)
        {
            text = text.Replace(" ", string.Empty).Replace("-", string.Empty);
            if (text.Length % 2 != 0 || !text.All(Uri.IsHexDigit)) throw new FormatException("Not a hex string: " + text);
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
        }
    }

    public class SnmpNullVariable : SnmpVariable
    {
        public SnmpNullVariable(string oid) : base(oid, SnmpVariableType.Null, null) { }
    }

    public class SnmpIntegerVariable : SnmpVariable
    {
        public SnmpIntegerVariable(string oid, int value) : base(oid, SnmpVariableType.Integer, value) { }
    }

    /// <summary>An unsigned 32-bit value; it goes out with the Gauge32/Unsigned32 tag 0x42.</summary>
    public class SnmpUnsignedIntegerVariable : SnmpVariable
    {
        public SnmpUnsignedIntegerVariable(string oid, uint value) : base(oid, SnmpVariableType.UnsignedInteger, value) { }
    }

    public class SnmpGauge32Variable : SnmpVariable
    {
        public SnmpGauge32Variable(string oid, uint value) : base(oid, SnmpVariableType.Gauge32, value) { }
    }

    public class SnmpOctetStringVariable : SnmpVariable
    {
        public SnmpOctetStringVariable(string oid, byte[] value) : base(oid, SnmpVariableType.OctetString, value ?? new byte[0]) { }

        /// <summary>Text is stored with Encoding.Default, the encoding ToString reads it back with.</summary>
        public SnmpOctetStringVariable(string oid, string value) : this(oid, Encoding.Default.GetBytes(value ?? string.Empty)) { }

        public byte[] ValueByteArray => (byte[])GetObjectValue();
    }

    public class SnmpObjectIdentifierVariable : SnmpVariable
    {
        public SnmpObjectIdentifierVariable(string oid, string value) : base(oid, SnmpVariableType.ObjectIdentifier, Normalize(value)) { }

        private static string Normalize(string value)
        {
            return string.Join(".", Ber.ParseOid(value ?? string.Empty));
        }
    }

    public class SnmpIPAddressVariable : SnmpVariable
    {
        public SnmpIPAddressVariable(string oid, string value) : this(oid, Parse(value)) { }

        internal SnmpIPAddressVariable(string oid, byte[] value) : base(oid, SnmpVariableType.IpAddress, value) { }

        private static byte[] Parse(string value)
        {
            string[] parts = (value ?? string.Empty).Split('.');
            if (parts.Length != 4) throw new FormatException("Not an IPv4 address: " + value);
            return parts.Select(p => byte.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    public class SnmpCounter32Variable : SnmpVariable
    {
        public SnmpCounter32Variable(string oid, uint value) : base(oid, SnmpVariableType.Counter32, value) { }
    }

    public class SnmpCounter64Variable : SnmpVariable
    {
        public SnmpCounter64Variable(string oid, ulong value) : base(oid, SnmpVariableType.Counter64, value) { }
    }

    public class SnmpTimeTicksVariable : SnmpVariable
    {
        public SnmpTimeTicksVariable(string oid, uint value) : base(oid, SnmpVariableType.TimeTicks, value) { }
    }

    /// <summary>An NsapAddress; its text is the address in hex.</summary>
    public class SnmpNSAPVariable : SnmpVariable
    {
        public SnmpNSAPVariable(string oid, string value) : this(oid, ParseHex(value ?? string.Empty)) { }

        internal SnmpNSAPVariable(string oid, byte[] value) : base(oid, SnmpVariableType.NSAP, value) { }
    }

    public class SnmpOpaqueVariable : SnmpVariable
    {
        public SnmpOpaqueVariable(string oid, byte[] value) : base(oid, SnmpVariableType.Opaque, value) { }
    }

    public class SnmpNoSuchObjectVariable : SnmpVariable
    {
        public SnmpNoSuchObjectVariable(string oid) : base(oid, SnmpVariableType.NoSuchObject, null) { }
    }

    public class SnmpNoSuchInstanceVariable : SnmpVariable
    {
        public SnmpNoSuchInstanceVariable(string oid) : base(oid, SnmpVariableType.NoSuchInstance, null) { }
    }

    public class SnmpEndOfMibViewVariable : SnmpVariable
    {
        public SnmpEndOfMibViewVariable(string oid) : base(oid, SnmpVariableType.EndOfMibView, null) { }
    }

    public class SnmpVariableCollection : Collection<SnmpVariable>
    {
        internal byte[] Encode()
        {
            return Ber.Sequence(0x30, this.Select(v => Ber.Sequence(0x30, Ber.Oid(v.ObjectIdentifier), v.EncodeValue())).ToArray());
        }

        internal static SnmpVariableCollection Decode(BerReader reader)
        {
            var result = new SnmpVariableCollection();
            while (reader.HasMore)
            {
                BerReader varbind = reader.ReadSequence();
                string oid = Ber.DecodeOid(varbind.Read(0x06));
                byte[] content = varbind.Read(out byte tag);
                result.Add(SnmpVariable.Decode(oid, tag, content));
            }
            return result;
        }
    }
}
