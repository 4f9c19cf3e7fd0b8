// Our own small replacement of the NetToolWorks SNMP library, written from the calls that
// GalneVex makes (see README). This file: the managers that send requests to UDP port 161.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetToolWorks.Snmp.Management
{
    /// <summary>
    /// A failed request: SnmpMessage is the agent's answer (an error status or a Report), or
    /// null when no answer came in time.
    /// </summary>
    public class SnmpManagementException : SnmpException
    {
        public SnmpManagementException(string message) : base(message) { }

        public SnmpManagementException(string message, SnmpMessage snmpMessage) : base(message)
        {
            SnmpMessage = snmpMessage;
        }

        public SnmpMessage SnmpMessage { get; }
    }

    public class DecodeErrorEventArgs : ErrorEventArgs
    {
        public DecodeErrorEventArgs(Exception exception) : base(exception) { }
    }

    public interface IManager : IDisposable
    {
        SnmpVariableCollection Get(string host, string oid, int timeout);

        SnmpVariableCollection Get(string host, string[] oids, int timeout);

        SnmpVariableCollection GetNext(string host, string oid, int timeout);

        SnmpVariableCollection Set(string host, SnmpVariableCollection variables, int timeout);
    }

    public class ManagerFactory
    {
        public static event ErrorEventHandler Error;

        public static event EventHandler<DecodeErrorEventArgs> DecodeError;

        public IManager GetVersion1Manager(string community, IPEndPoint localEndPoint)
        {
            return new UdpManager(() => new SnmpVersion1 { Community = community }, null, null, localEndPoint);
        }

        public IManager GetVersion2CManager(string community, IPEndPoint localEndPoint)
        {
            return new UdpManager(() => new SnmpVersion2C { Community = community }, null, null, localEndPoint);
        }

        /// <summary>
        /// A manager that discovers the agent's engine before each request; the security level
        /// follows the passwords given (none, authentication only, or both).
        /// </summary>
        public IManager GetVersion3Manager(string username, string authenticationPassword, SnmpAuthenticationAlgorithm authenticationAlgorithm, string privacyPassword, SnmpPrivacyAlgorithm privacyAlgorithm, SnmpContextInformation context, IPEndPoint localEndPoint)
        {
            return new UdpManager(() => new SnmpVersion3(),
                new SnmpUser(username, authenticationPassword, privacyPassword, authenticationAlgorithm, privacyAlgorithm), context, localEndPoint);
        }

        internal static void OnError(Exception e) => Error?.Invoke(null, new ErrorEventArgs(e));

        internal static void OnDecodeError(Exception e) => DecodeError?.Invoke(null, new DecodeErrorEventArgs(e));
    }

    internal sealed class UdpManager : IManager
    {
        private const string NoResponse = "The manager did not receive a response from the remote host in time.";
        private static int requestId = new Random().Next(1, 1 << 24);
        private readonly Func<SnmpMessage> newMessage;
        private readonly SnmpUser user;
        private readonly SnmpContextInformation context;
        private readonly IPEndPoint localEndPoint;

        public UdpManager(Func<SnmpMessage> newMessage, SnmpUser user, SnmpContextInformation context, IPEndPoint localEndPoint)
        {
            this.newMessage = newMessage;
            this.user = user;
            this.context = context;
            this.localEndPoint = localEndPoint ?? new IPEndPoint(IPAddress.Any, 0);
        }

        public SnmpVariableCollection Get(string host, string oid, int timeout) => Get(host, new[] { oid }, timeout);

        public SnmpVariableCollection Get(string host, string[] oids, int timeout) => Request(host, WithNulls(new GetPdu(), oids), timeout);

        public SnmpVariableCollection GetNext(string host, string oid, int timeout) => Request(host, WithNulls(new GetNextPdu(), new[] { oid }), timeout);

        public SnmpVariableCollection Set(string host, SnmpVariableCollection variables, int timeout) => Request(host, new SetPdu { Variables = variables }, timeout);

        public void Dispose() { }

        public override string ToString() => "UdpManager(" + newMessage().GetType().Name + ")";

        private static CommonPduBase WithNulls(CommonPduBase pdu, string[] oids)
        {
            foreach (string oid in oids) pdu.Variables.Add(new SnmpNullVariable(oid));
            return pdu;
        }

        private SnmpVariableCollection Request(string host, CommonPduBase pdu, int timeout)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(timeout, 100));
            IPEndPoint remote = new IPEndPoint(Resolve(host), 161);
            using (var client = new UdpClient(localEndPoint))
            {
                SnmpMessage request = newMessage();
                request.PDU = pdu;
                pdu.RequestID = Interlocked.Increment(ref requestId);
                byte[] data;
                if (request is SnmpVersion3 v3)
                {
                    var discovery = new SnmpVersion3 { PDU = new GetPdu { RequestID = Interlocked.Increment(ref requestId) } };
                    discovery.Header.MessageID = discovery.PDU.RequestID;
                    discovery.Header.MessageFlags = SnmpMessageFlags.Reportable;
                    SnmpAuthoritiveEngineInformation engine = ((SnmpVersion3)Exchange(client, remote, discovery, discovery.Encode(), deadline)).Header.AuthoritiveEngineInformation;

                    SetSecurity(v3);
                    v3.Header.MessageID = pdu.RequestID;
                    v3.Header.AuthoritiveEngineInformation = engine;
                    v3.Header.Context = new SnmpContextInformation { Name = context?.Name ?? string.Empty, EngineID = context?.EngineID ?? engine.EngineID };
                    v3.Header.MessageFlags = SnmpMessageFlags.Reportable
                        | (string.IsNullOrEmpty(user.AuthenticationPassword) ? 0 : SnmpMessageFlags.Authenticated)
                        | (string.IsNullOrEmpty(user.AuthenticationPassword) || string.IsNullOrEmpty(user.PrivacyPassword) ? 0 : SnmpMessageFlags.Private);
                    data = v3.Encode(user.AuthenticationPassword, user.PrivacyPassword);
                }
                else
                {
                    data = request.Encode();
                }

                SnmpMessage reply = Exchange(client, remote, request, data, deadline);
                if (reply.PDU.Type == PduType.Report)
                {
                    throw new SnmpManagementException("Report message received: " + reply.PDU, reply);
                }
                if (reply.PDU.ErrorStatus != SnmpErrorStatus.NoError)
                {
                    throw new SnmpManagementException(string.Format("Error Type={0} Error Index={1}", reply.PDU.ErrorStatus, reply.PDU.ErrorIndex), reply);
                }
                return reply.PDU.Variables;
            }
        }

        private void SetSecurity(SnmpVersion3 message)
        {
            message.Header.Username = user.Username;
            message.Header.AuthenticationAlgorithm = user.AuthenticationAlgorithm;
            message.Header.PrivacyAlgorithm = user.PrivacyAlgorithm;
        }

        /// <summary>Sends and waits for the answer with the same request ID (or v3 message ID).</summary>
        private SnmpMessage Exchange(UdpClient client, IPEndPoint remote, SnmpMessage request, byte[] data, DateTime deadline)
        {
            try
            {
                client.Send(data, data.Length, remote);
                while (true)
                {
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0) throw new SnmpManagementException(NoResponse);
                    client.Client.ReceiveTimeout = remaining;
                    IPEndPoint sender = null;
                    byte[] received = client.Receive(ref sender);
                    try
                    {
                        SnmpMessage reply = newMessage();
                        if (reply is SnmpVersion3 v3)
                        {
                            SetSecurity(v3);
                            bool discovery = !((SnmpVersion3)request).Header.MessageFlags.HasFlag(SnmpMessageFlags.Authenticated);
                            v3.Decode(received, discovery ? null : user.AuthenticationPassword, discovery ? null : user.PrivacyPassword);
                            if (v3.Header.MessageID == ((SnmpVersion3)request).Header.MessageID) return reply;
                        }
                        else
                        {
                            reply.Decode(received);
                            if (reply.PDU.RequestID == request.PDU.RequestID) return reply;
                        }
                    }
                    catch (SnmpException e)
                    {
                        ManagerFactory.OnDecodeError(e);
                        if (request is SnmpVersion3) throw;
                    }
                }
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
            {
                throw new SnmpManagementException(NoResponse);
            }
            catch (SocketException e)
            {
                ManagerFactory.OnError(e);
                throw;
            }
        }

        private IPAddress Resolve(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress address)) return address;
            try
            {
                return Dns.GetHostAddresses(host).First(a => a.AddressFamily == localEndPoint.AddressFamily);
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException || e is ArgumentException)
            {
                throw new ResolveException("Could not resolve " + host, e);
            }
        }
    }
}

namespace NetToolWorks.Snmp.Mib
{
    /// <summary>GalneVex imports this namespace; nothing in it is used.</summary>
    internal static class MibNamespaceAnchor
    {
    }
}
