// Our own small replacement of the NetToolWorks SNMP library, written from the calls that
// GalneVex makes (see README). This file: SNMP messages, v1 and v2c (RFC 1157, RFC 1901) and
// v3 with the user-based security model (RFC 3412, RFC 3414, RFC 3826).
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace NetToolWorks.Snmp
{
    public class SnmpException : Exception
    {
        public SnmpException() { }

        public SnmpException(string message) : base(message) { }

        public SnmpException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A host name that does not resolve.</summary>
    public class ResolveException : SnmpException
    {
        public ResolveException(string message, Exception inner) : base(message, inner) { }
    }

    public abstract class SnmpMessage
    {
        public CommonPduBase PDU { get; set; }

        public abstract byte[] Encode();

        /// <summary>Replaces the PDU (and the header) with what the bytes hold.</summary>
        public abstract void Decode(byte[] data);

        /// <summary>The msgVersion field of an encoded message: 0 for v1, 1 for v2c, 3 for v3.</summary>
        public static int GetVersion(byte[] data)
        {
            return (int)new BerReader(data).ReadSequence().ReadInteger();
        }

        public override string ToString()
        {
            return GetType().Name + " " + PDU;
        }
    }

    /// <summary>The community-based messages of SNMPv1 and SNMPv2c.</summary>
    public abstract class SnmpCommunityMessage : SnmpMessage
    {
        private readonly int version;

        protected SnmpCommunityMessage(int version)
        {
            this.version = version;
        }

        public string Community { get; set; }

        public override byte[] Encode()
        {
            return Ber.Sequence(0x30, Ber.Integer(version), Ber.OctetString(Encoding.UTF8.GetBytes(Community ?? string.Empty)), PDU.Encode());
        }

        public override void Decode(byte[] data)
        {
            if (data == null) throw new SnmpException("No data to decode");
            BerReader message = new BerReader(data).ReadSequence();
            long received = message.ReadInteger();
            if (received != version) throw new SnmpException("Unexpected SNMP version " + received);
            Community = Encoding.UTF8.GetString(message.Read(0x04));
            PDU = CommonPduBase.Decode(message);
        }
    }

    public class SnmpVersion1 : SnmpCommunityMessage
    {
        public SnmpVersion1() : base(0) { }
    }

    public class SnmpVersion2C : SnmpCommunityMessage
    {
        public SnmpVersion2C() : base(1) { }
    }

    public enum SnmpAuthenticationAlgorithm { MD5, SHA }

    /// <summary>Des is DES-CBC (RFC 3414), Aes is AES-128-CFB (RFC 3826).</summary>
    public enum SnmpPrivacyAlgorithm { Des, Aes }

    public class SnmpAuthoritiveEngineInformation
    {
        public byte[] EngineID { get; set; }

        public int Boots { get; set; }

        public int Time { get; set; }
    }

    public class SnmpContextInformation
    {
        /// <summary>The contextEngineID; null means the authoritative engine's, once discovered.</summary>
        public byte[] EngineID { get; set; }

        public string Name { get; set; }
    }

    public class SnmpUser
    {
        public SnmpUser(string username, string authenticationPassword, string privacyPassword, SnmpAuthenticationAlgorithm authenticationAlgorithm, SnmpPrivacyAlgorithm privacyAlgorithm)
        {
            Username = username;
            AuthenticationPassword = authenticationPassword;
            PrivacyPassword = privacyPassword;
            AuthenticationAlgorithm = authenticationAlgorithm;
            PrivacyAlgorithm = privacyAlgorithm;
        }

        public string Username { get; }

        public string AuthenticationPassword { get; }

        public string PrivacyPassword { get; }

        public SnmpAuthenticationAlgorithm AuthenticationAlgorithm { get; }

        public SnmpPrivacyAlgorithm PrivacyAlgorithm { get; }
    }

    public class SnmpVersion3Header
    {
        public int MessageID { get; set; }

        public int MaxMessageSize { get; set; } = 65507;

        public SnmpMessageFlags MessageFlags { get; set; }

        public SnmpAuthoritiveEngineInformation AuthoritiveEngineInformation { get; set; }

        public string Username { get; set; }

        /// <summary>Not carried on the wire: set it before encoding or decoding.</summary>
        public SnmpAuthenticationAlgorithm AuthenticationAlgorithm { get; set; }

        /// <summary>Not carried on the wire: set it before encoding or decoding.</summary>
        public SnmpPrivacyAlgorithm PrivacyAlgorithm { get; set; }

        public SnmpContextInformation Context { get; set; }
    }

    public class SnmpVersion3 : SnmpMessage
    {
        private static int saltCounter = Environment.TickCount;

        public SnmpVersion3Header Header { get; } = new SnmpVersion3Header();

        /// <summary>Encodes without authentication or privacy, as for engine discovery.</summary>
        public override byte[] Encode()
        {
            return Encode(null, null);
        }

        /// <summary>Encodes at the security level of Header.MessageFlags, with keys localized to the authoritative engine.</summary>
        public byte[] Encode(string authenticationPassword, string privacyPassword)
        {
            SnmpAuthoritiveEngineInformation engine = Header.AuthoritiveEngineInformation ?? new SnmpAuthoritiveEngineInformation();
            byte[] engineId = engine.EngineID ?? new byte[0];
            int boots = engine.Boots, time = engine.Time;
            bool authenticated = Header.MessageFlags.HasFlag(SnmpMessageFlags.Authenticated);
            bool encrypted = Header.MessageFlags.HasFlag(SnmpMessageFlags.Private);
            if (encrypted && !authenticated) throw new SnmpException("Privacy without authentication is not a valid security level");

            byte[] data = Ber.Sequence(0x30,
                Ber.OctetString(Header.Context?.EngineID ?? engineId),
                Ber.OctetString(Encoding.UTF8.GetBytes(Header.Context?.Name ?? string.Empty)),
                PDU.Encode());
            byte[] salt = new byte[0];
            if (encrypted)
            {
                byte[] key = KeyHelper.CreatePrivacyKey(privacyPassword, engineId, Header.AuthenticationAlgorithm, Header.PrivacyAlgorithm)
                    ?? throw new SnmpException("A privacy password and an engine ID are needed to encrypt");
                long counter = Interlocked.Increment(ref saltCounter);
                salt = Header.PrivacyAlgorithm == SnmpPrivacyAlgorithm.Des
                    ? BigEndian(boots, 4).Concat(BigEndian(counter, 4)).ToArray()
                    : BigEndian(counter, 8);
                data = Ber.OctetString(Privacy.Crypt(true, Header.PrivacyAlgorithm, key, boots, time, salt, data));
            }

            byte[] message = Ber.Sequence(0x30,
                Ber.Integer(3),
                Ber.Sequence(0x30, Ber.Integer(Header.MessageID), Ber.Integer(Header.MaxMessageSize),
                    Ber.OctetString(new[] { (byte)Header.MessageFlags }), Ber.Integer(3)),
                Ber.OctetString(Ber.Sequence(0x30,
                    Ber.OctetString(engineId), Ber.Integer(boots), Ber.Integer(time),
                    Ber.OctetString(Encoding.UTF8.GetBytes(Header.Username ?? string.Empty)),
                    Ber.OctetString(new byte[authenticated ? 12 : 0]),
                    Ber.OctetString(salt))),
                data);
            if (authenticated)
            {
                byte[] key = KeyHelper.CreateAuthenticationKey(authenticationPassword, engineId, Header.AuthenticationAlgorithm)
                    ?? throw new SnmpException("An authentication password and an engine ID are needed to authenticate");
                Array.Copy(Privacy.Digest(Header.AuthenticationAlgorithm, key, message), 0, message, Parse(message).AuthOffset, 12);
            }
            return message;
        }

        /// <summary>
        /// Decodes without passwords: the header and the security parameters always, the PDU
        /// when it is not encrypted; the digest is not checked.
        /// </summary>
        public override void Decode(byte[] data)
        {
            Decode(data, null, null);
        }

        /// <summary>
        /// Decodes at the security level the incoming message carries, with the algorithms
        /// already in Header; keys are localized to the message's authoritative engine ID.
        /// </summary>
        public void Decode(byte[] data, string authenticationPassword, string privacyPassword)
        {
            if (data == null) throw new SnmpException("No data to decode");
            Parsed parsed = Parse(data);
            Header.MessageID = parsed.MessageID;
            Header.MaxMessageSize = parsed.MaxSize;
            Header.MessageFlags = parsed.Flags;
            Header.Username = parsed.Username;
            Header.AuthoritiveEngineInformation = new SnmpAuthoritiveEngineInformation { EngineID = parsed.EngineID, Boots = parsed.Boots, Time = parsed.Time };
            PDU = null;

            if (parsed.Flags.HasFlag(SnmpMessageFlags.Authenticated) && authenticationPassword != null)
            {
                byte[] key = KeyHelper.CreateAuthenticationKey(authenticationPassword, parsed.EngineID, Header.AuthenticationAlgorithm)
                    ?? throw new SnmpException("An authentication password and an engine ID are needed to authenticate");
                byte[] copy = (byte[])data.Clone();
                Array.Clear(copy, parsed.AuthOffset, 12);
                byte[] digest = Privacy.Digest(Header.AuthenticationAlgorithm, key, copy);
                if (parsed.AuthLength != 12 || !digest.Take(12).SequenceEqual(data.Skip(parsed.AuthOffset).Take(12)))
                    throw new SnmpException("Authentication failed: wrong message digest");
            }

            byte[] scoped = parsed.Data;
            if (parsed.Encrypted)
            {
                if (privacyPassword == null) return;
                byte[] key = KeyHelper.CreatePrivacyKey(privacyPassword, parsed.EngineID, Header.AuthenticationAlgorithm, Header.PrivacyAlgorithm)
                    ?? throw new SnmpException("A privacy password and an engine ID are needed to decrypt");
                scoped = Privacy.Crypt(false, Header.PrivacyAlgorithm, key, parsed.Boots, parsed.Time, parsed.Salt, parsed.Data);
            }

            BerReader scopedPdu = new BerReader(scoped).ReadSequence();
            Header.Context = new SnmpContextInformation
            {
                EngineID = scopedPdu.Read(0x04),
                Name = Encoding.UTF8.GetString(scopedPdu.Read(0x04))
            };
            PDU = CommonPduBase.Decode(scopedPdu);
        }

        public override string ToString()
        {
            return string.Format("SnmpVersion3 MessageID={0} Flags={1} User={2} {3}", Header.MessageID, Header.MessageFlags, Header.Username, PDU);
        }

        private static byte[] BigEndian(long value, int length)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(value >> (8 * (length - 1 - i)))).ToArray();
        }

        private sealed class Parsed
        {
            public int MessageID, MaxSize, Boots, Time, AuthOffset, AuthLength;
            public SnmpMessageFlags Flags;
            public byte[] EngineID, Salt, Data;
            public string Username;
            public bool Encrypted;
        }

        private static Parsed Parse(byte[] data)
        {
            var parsed = new Parsed();
            BerReader message = new BerReader(data).ReadSequence();
            if (message.ReadInteger() != 3) throw new SnmpException("Not an SNMPv3 message");
            BerReader global = message.ReadSequence();
            parsed.MessageID = (int)global.ReadInteger();
            parsed.MaxSize = (int)global.ReadInteger();
            byte[] flags = global.Read(0x04);
            parsed.Flags = flags.Length == 1 ? (SnmpMessageFlags)flags[0] : throw new SnmpException("Bad msgFlags");
            if (global.ReadInteger() != 3) throw new SnmpException("Unsupported security model");
            BerReader usm = message.ReadSequence(0x04).ReadSequence();
            parsed.EngineID = usm.Read(0x04);
            parsed.Boots = (int)usm.ReadInteger();
            parsed.Time = (int)usm.ReadInteger();
            parsed.Username = Encoding.UTF8.GetString(usm.Read(0x04));
            parsed.AuthLength = usm.Read(0x04).Length;
            parsed.AuthOffset = usm.LastOffset;
            parsed.Salt = usm.Read(0x04);
            parsed.Encrypted = message.PeekTag() == 0x04;
            parsed.Data = parsed.Encrypted ? message.Read(0x04) : Ber.Tlv(0x30, message.Read(0x30));
            return parsed;
        }
    }
}
