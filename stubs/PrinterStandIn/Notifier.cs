// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: the notifications and events it sends from its loopback address.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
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

        /// <summary>Sends an SNMPv1 Trap-PDU.</summary>
        public void SendV1Trap(int port, string text)
        {
            Send(port, new SnmpVersion1 { Community = Settings.ReadCommunity, PDU = Notification(new TrapV1Pdu(), text) }.Encode(), 0);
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
            // sysUpTime here is EngineTime times 100, so it moves in whole seconds, in steps of
            // 100 ticks, whereas an SNMP agent counts it in hundredths of a second.
            pdu.Variables.Add(new SnmpTimeTicksVariable("1.3.6.1.2.1.1.3.0", (uint)Agent.EngineTime * 100));
            pdu.Variables.Add(new SnmpObjectIdentifierVariable("1.3.6.1.6.3.1.1.4.1.0", TrapOid));
            pdu.Variables.Add(new SnmpOctetStringVariable(AlertOid, text));
            return pdu;
        }

        /// <summary>Posts an event to an HTTP URL; returns the status code.</summary>
        public int SendHttpEvent(string url, string text)
        {
            return (int)Post(url, "text/plain", text, out _);
        }

        /// <summary>Posts a SOAP 1.2 envelope (WS-Addressing August 2004) carrying the body; returns the response text.</summary>
        public string SendSoapEvent(string url, string body)
        {
            string envelope = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\">"
                + $"<s:Header><a:Action s:mustUnderstand=\"1\">urn:galnevex:DeviceEvent</a:Action><a:MessageID>urn:uuid:{Guid.NewGuid()}</a:MessageID>"
                + $"<a:To s:mustUnderstand=\"1\">{url}</a:To></s:Header><s:Body>{body}</s:Body></s:Envelope>";
            Post(url, "application/soap+xml; charset=utf-8", envelope, out string response);
            return response;
        }

        /// <summary>Sends an event over a TCP connection; returns the reply.</summary>
        public string SendTcpEvent(int port, string text)
        {
            using (var client = new TcpClient(new IPEndPoint(Settings.Address, 0)) { ReceiveTimeout = 10000 })
            {
                client.Connect(Settings.Address, port);
                return Exchange(client.GetStream(), text);
            }
        }

        /// <summary>Sends an HTTPS POST of one body line; returns the reply.</summary>
        public string SendHttpsEvent(int port, string text)
        {
            using (var client = new TcpClient(new IPEndPoint(Settings.Address, 0)) { ReceiveTimeout = 10000 })
            {
                client.Connect(Settings.Address, port);
                var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true);
                ssl.AuthenticateAsClient(Settings.Address.ToString());
                string body = text + "\r\n";
                return Exchange(ssl, $"POST /events HTTP/1.1\r\nHost: {Settings.Address}:{port}\r\nContent-Length: {body.Length}\r\n\r\n{body}");
            }
        }

        /// <summary>Sends an event datagram; returns the reply datagram, or null.</summary>
        public string SendUdpEvent(int port, string text, int timeout)
        {
            byte[] reply = Send(port, Encoding.ASCII.GetBytes(text), timeout);
            return reply == null ? null : Encoding.ASCII.GetString(reply);
        }

        private static string Exchange(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            return new StreamReader(stream).ReadToEnd();
        }

        private static HttpStatusCode Post(string url, string contentType, string text, out string response)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Proxy = null;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (Stream body = request.GetRequestStream()) body.Write(bytes, 0, bytes.Length);
            try
            {
                using (var reply = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(reply.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    return reply.StatusCode;
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse reply)
            {
                using (reply)
                using (var reader = new StreamReader(reply.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    return reply.StatusCode;
                }
            }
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
