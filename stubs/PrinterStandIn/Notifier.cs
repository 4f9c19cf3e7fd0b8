// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: the notifications it sends from its loopback address to a given port.
using System;
using System.Net;
using System.Net.Sockets;
using NetToolWorks.Snmp;

namespace PrinterStandIn
{
    public partial class Device
    {
        public const string TrapOid = "1.3.6.1.4.1.99999.0.1";
        public const string AlertOid = "1.3.6.1.2.1.43.18.1.1.8.1.1";

        /// <summary>Sends an SNMPv2-Trap in a v2c message.</summary>
        public void SendTrap(int port, string text)
        {
            Send(port, new SnmpVersion2C { Community = Settings.ReadCommunity, PDU = Notification(new TrapV2Pdu(), text) }.Encode(), 0);
        }

        /// <summary>Sends an InformRequest in a v2c message; true when the response comes back in time.</summary>
        public bool SendInform(int port, string text, int timeout)
        {
            var inform = new SnmpVersion2C { Community = Settings.ReadCommunity, PDU = Notification(new InformPdu(), text) };
            byte[] response = Send(port, inform.Encode(), timeout);
            if (response == null) return false;
            var reply = new SnmpVersion2C();
            reply.Decode(response);
            return reply.PDU.Type == PduType.Response && reply.PDU.RequestID == inform.PDU.RequestID;
        }

        /// <summary>Sends an SNMPv3 trap from this engine, authenticated and encrypted for the user.</summary>
        public void SendTrap(int port, string text, SnmpUser user)
        {
            var trap = new SnmpVersion3 { PDU = Notification(new TrapV2Pdu(), text) };
            trap.Header.MessageID = trap.PDU.RequestID;
            trap.Header.MessageFlags = SnmpMessageFlags.Authenticated | SnmpMessageFlags.Private;
            trap.Header.AuthoritiveEngineInformation = new SnmpAuthoritiveEngineInformation { EngineID = Agent.EngineId, Boots = Agent.EngineBoots, Time = Agent.EngineTime };
            trap.Header.Context = new SnmpContextInformation { EngineID = Agent.EngineId, Name = Settings.ContextName };
            trap.Header.Username = user.Username;
            trap.Header.AuthenticationAlgorithm = user.AuthenticationAlgorithm;
            trap.Header.PrivacyAlgorithm = user.PrivacyAlgorithm;
            Send(port, trap.Encode(user.AuthenticationPassword, user.PrivacyPassword), 0);
        }

        private CommonPduBase Notification(CommonPduBase pdu, string text)
        {
            pdu.RequestID = Environment.TickCount & 0x7FFFFFFF;
            pdu.Variables.Add(new SnmpTimeTicksVariable("1.3.6.1.2.1.1.3.0", (uint)Agent.EngineTime * 100));
            pdu.Variables.Add(new SnmpObjectIdentifierVariable("1.3.6.1.6.3.1.1.4.1.0", TrapOid));
            pdu.Variables.Add(new SnmpOctetStringVariable(AlertOid, text));
            return pdu;
        }

        /// <summary>Sends one datagram and, given a timeout, returns the answer or null.</summary>
        private byte[] Send(int port, byte[] message, int timeout)
        {
            using (var client = new UdpClient(new IPEndPoint(Settings.Address, 0)))
            {
                client.Send(message, message.Length, new IPEndPoint(Settings.Address, port));
                if (timeout <= 0) return null;
                client.Client.ReceiveTimeout = timeout;
                IPEndPoint sender = null;
                try
                {
                    return client.Receive(ref sender);
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }
    }
}
