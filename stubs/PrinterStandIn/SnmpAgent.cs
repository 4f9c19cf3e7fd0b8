// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: its SNMP agent (v1, v2c, and v3 as an authoritative engine), built on the
// SNMP library replacement's encoder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace PrinterStandIn
{
    public class SnmpAgent
    {
        public const string UnknownEngineIds = "1.3.6.1.6.3.15.1.1.4.0";
        public const string UnknownUserNames = "1.3.6.1.6.3.15.1.1.3.0";
        public const string WrongDigests = "1.3.6.1.6.3.15.1.1.5.0";
        public const string DecryptionErrors = "1.3.6.1.6.3.15.1.1.6.0";
        public const string UnsupportedSecLevels = "1.3.6.1.6.3.15.1.1.1.0";
        public const string UnknownContexts = "1.3.6.1.6.3.12.1.5.0";

        private readonly DeviceSettings settings;
        private readonly Stopwatch uptime = Stopwatch.StartNew();
        private readonly SortedDictionary<string, SnmpVariable> mib = new SortedDictionary<string, SnmpVariable>(new OidComparer());
        private readonly HashSet<string> writable = new HashSet<string>();
        private readonly Dictionary<string, uint> counters = new Dictionary<string, uint>();
        private UdpClient socket;

        public SnmpAgent(DeviceSettings settings)
        {
            this.settings = settings;
            EngineId = Enumerable.Range(0, settings.EngineId.Length / 2).Select(i => Convert.ToByte(settings.EngineId.Substring(2 * i, 2), 16)).ToArray();
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.1.1.0", "GalneVex stand-in printer"), false);
            Add(new SnmpObjectIdentifierVariable("1.3.6.1.2.1.1.2.0", "1.3.6.1.4.1.99999.1"), false);
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.1.4.0", "admin@example.com"), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.1.5.0", "standin"), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.1.6.0", "Lab"), true);
            Add(new SnmpIntegerVariable("1.3.6.1.2.1.1.7.0", 72), false);
            Add(new SnmpCounter32Variable("1.3.6.1.2.1.2.2.1.10.1", 123456), false);
            Add(new SnmpGauge32Variable("1.3.6.1.2.1.2.2.1.5.1", 100000000), true);
            Add(new SnmpIPAddressVariable("1.3.6.1.2.1.4.20.1.1.127.0.0.1", "127.0.0.1"), false);
            Add(new SnmpTimeTicksVariable("1.3.6.1.2.1.25.1.1.0", 4200), true);
            Add(new SnmpIntegerVariable("1.3.6.1.2.1.43.5.1.1.1.1", 3), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.43.8.2.1.18.1.1", "Tray 1"), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.43.8.2.1.18.1.2", "Tray 2"), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.2.1.43.8.2.1.18.1.3", "Tray 3"), true);
            Add(new SnmpIntegerVariable("1.3.6.1.2.1.43.8.2.1.19.1.1", 1), false);
            Add(new SnmpOctetStringVariable("1.3.6.1.4.1.99999.2.1.0", new byte[] { 0x0A, 0xFF, 0x10 }), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.4.1.99999.2.2.0", new byte[] { 0x01, 0x02 }), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.4.1.99999.2.3.0", new byte[] { 0x3F, 0x80, 0, 0 }), true);
            Add(new SnmpOctetStringVariable("1.3.6.1.4.1.99999.2.4.0", new byte[] { 1, 21, (byte)'P', (byte)'J', (byte)'L' }), true);
        }

        public byte[] EngineId { get; }

        /// <summary>
        /// snmpEngineBoots is fixed at 1 here, even across restarts, unlike an SNMPv3 engine, which
        /// increments it each time it reboots; EngineTime starts again from zero with each new
        /// SnmpAgent.
        /// </summary>
        public int EngineBoots => 1;

        public int EngineTime => (int)uptime.Elapsed.TotalSeconds;

        /// <summary>The value an OID holds now, or null.</summary>
        public SnmpVariable this[string oid]
        {
            get { lock (mib) return mib.TryGetValue(oid, out SnmpVariable variable) ? variable : null; }
        }

        public void Start()
        {
            socket = new UdpClient(new IPEndPoint(settings.Address, settings.SnmpPort));
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] request;
                    try
                    {
                        request = socket.Receive(ref sender);
                    }
                    catch (Exception) when (socket.Client == null)
                    {
                        return;
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    byte[] reply = Process(request);
                    if (reply != null) socket.Send(reply, reply.Length, sender);
                }
            }) { IsBackground = true, Name = "SNMP agent" }.Start();
        }

        public void Stop()
        {
            socket?.Close();
        }

        /// <summary>Answers one SNMP message, or returns null for one an agent drops (bad community, undecodable).</summary>
        public byte[] Process(byte[] request)
        {
            try
            {
                int version = SnmpMessage.GetVersion(request);
                if (version == 3) return ProcessV3(request);
                SnmpCommunityMessage message = version == 0 ? new SnmpVersion1() : (SnmpCommunityMessage)new SnmpVersion2C();
                message.Decode(request);
                bool set = message.PDU.Type == PduType.Set;
                if (message.Community != settings.WriteCommunity && (set || message.Community != settings.ReadCommunity)) return null;
                message.PDU = Answer(message.PDU, version == 0);
                return message.Encode();
            }
            catch (SnmpException e)
            {
                Console.Error.WriteLine("SNMP agent dropped a message: " + e.Message);
                return null;
            }
        }

        private byte[] ProcessV3(byte[] request)
        {
            var message = new SnmpVersion3();
            message.Decode(request);
            int requestId = message.PDU?.RequestID ?? 0;
            if (!message.Header.AuthoritiveEngineInformation.EngineID.SequenceEqual(EngineId)) return Report(message, requestId, UnknownEngineIds, null);
            SnmpUser user = settings.Users.FirstOrDefault(u => u.Username == message.Header.Username);
            if (user == null) return Report(message, requestId, UnknownUserNames, null);
            if (!message.Header.MessageFlags.HasFlag(SnmpMessageFlags.Private)) return Report(message, requestId, UnsupportedSecLevels, null);
            message.Header.AuthenticationAlgorithm = user.AuthenticationAlgorithm;
            message.Header.PrivacyAlgorithm = user.PrivacyAlgorithm;
            try
            {
                message.Decode(request, user.AuthenticationPassword, user.PrivacyPassword);
            }
            catch (SnmpException e)
            {
                return Report(message, requestId, e.Message.Contains("digest") ? WrongDigests : DecryptionErrors, null);
            }
            if (message.Header.Context.Name != settings.ContextName) return Report(message, message.PDU.RequestID, UnknownContexts, user);
            message.PDU = Answer(message.PDU, false);
            return Reply(message, user);
        }

        private byte[] Report(SnmpVersion3 request, int requestId, string counter, SnmpUser user)
        {
            uint count;
            lock (counters) counters[counter] = count = (counters.TryGetValue(counter, out uint old) ? old : 0) + 1;
            request.PDU = new ReportPdu { RequestID = requestId };
            request.PDU.Variables.Add(new SnmpCounter32Variable(counter, count));
            if (user == null) request.Header.MessageFlags = SnmpMessageFlags.None;
            return Reply(request, user);
        }

        private byte[] Reply(SnmpVersion3 message, SnmpUser user)
        {
            message.Header.MessageFlags &= ~SnmpMessageFlags.Reportable;
            message.Header.AuthoritiveEngineInformation = new SnmpAuthoritiveEngineInformation { EngineID = EngineId, Boots = EngineBoots, Time = EngineTime };
            if (message.Header.Context == null) message.Header.Context = new SnmpContextInformation { EngineID = EngineId, Name = string.Empty };
            return message.Encode(user?.AuthenticationPassword, user?.PrivacyPassword);
        }

        private CommonPduBase Answer(CommonPduBase request, bool v1)
        {
            var response = new ResponsePdu { RequestID = request.RequestID };
            lock (mib)
            {
                for (int i = 0; i < request.Variables.Count; i++)
                {
                    string oid = request.Variables[i].ObjectIdentifier;
                    SnmpErrorStatus error = SnmpErrorStatus.NoError;
                    switch (request.Type)
                    {
                        case PduType.Get:
                            if (mib.TryGetValue(oid, out SnmpVariable value)) response.Variables.Add(value);
                            else if (v1) error = SnmpErrorStatus.NoSuchName;
                            else response.Variables.Add(new SnmpNoSuchObjectVariable(oid));
                            break;
                        case PduType.GetNext:
                            SnmpVariable next = mib.Values.FirstOrDefault(v => mib.Comparer.Compare(v.ObjectIdentifier, oid) > 0);
                            if (next != null) response.Variables.Add(next);
                            else if (v1) error = SnmpErrorStatus.NoSuchName;
                            else response.Variables.Add(new SnmpEndOfMibViewVariable(oid));
                            break;
                        case PduType.Set:
                            SnmpVariable wanted = request.Variables[i];
                            if (!mib.TryGetValue(oid, out SnmpVariable current)) error = v1 ? SnmpErrorStatus.NoSuchName : SnmpErrorStatus.NoCreation;
                            else if (!writable.Contains(oid)) error = v1 ? SnmpErrorStatus.NoSuchName : SnmpErrorStatus.NotWritable;
                            else if (Tag(wanted.Type) != Tag(current.Type)) error = v1 ? SnmpErrorStatus.BadValue : SnmpErrorStatus.WrongType;
                            response.Variables.Add(wanted);
                            break;
                        // Any other request type, GetBulk included, gets genErr here, whereas an
                        // SNMPv2c or v3 agent answers GetBulk with successive values, as for
                        // repeated GetNext requests.
                        default:
                            error = SnmpErrorStatus.GenErr;
                            break;
                    }
                    if (error != SnmpErrorStatus.NoError)
                    {
                        return new ResponsePdu { RequestID = request.RequestID, ErrorStatus = error, ErrorIndex = i + 1, Variables = request.Variables };
                    }
                }
                if (request.Type == PduType.Set)
                {
                    foreach (SnmpVariable variable in request.Variables) mib[variable.ObjectIdentifier] = variable;
                }
            }
            return response;
        }

        private void Add(SnmpVariable variable, bool canWrite)
        {
            mib[variable.ObjectIdentifier] = variable;
            if (canWrite) writable.Add(variable.ObjectIdentifier);
        }

        /// <summary>Types that share a wire tag are the same SMI type.</summary>
        private static SnmpVariableType Tag(SnmpVariableType type) => type == SnmpVariableType.UnsignedInteger ? SnmpVariableType.Gauge32 : type;

        private sealed class OidComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                uint[] a = x.Split('.').Select(uint.Parse).ToArray(), b = y.Split('.').Select(uint.Parse).ToArray();
                for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                {
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                }
                return a.Length.CompareTo(b.Length);
            }
        }
    }
}
