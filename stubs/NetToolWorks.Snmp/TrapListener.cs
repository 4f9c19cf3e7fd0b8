// Our own small replacement of the NetToolWorks SNMP library, written from the calls that
// GalneVex makes (see README). This file: the listener for traps and informs.
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetToolWorks.Snmp.Management
{
    public class TrapEventArgs : EventArgs
    {
        public string RemoteAddress { get; internal set; }

        public int RemotePort { get; internal set; }

        public CommonPduBase Trap { get; internal set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public string RemoteAddress { get; internal set; }

        public int RemotePort { get; internal set; }

        public CommonPduBase Notification { get; internal set; }
    }

    public class InformEventArgs : EventArgs
    {
        public string RemoteAddress { get; internal set; }

        public int RemotePort { get; internal set; }

        public CommonPduBase Inform { get; internal set; }
    }

    public class TrapListenerNetworkErrorArgs : EventArgs
    {
        public Exception Exception { get; internal set; }
    }

    public class BadMessageEventArgs : EventArgs
    {
        public string RemoteAddress { get; internal set; }

        public int RemotePort { get; internal set; }

        public Exception Exception { get; internal set; }
    }

    /// <summary>Asks the handler for the user that decodes an SNMPv3 notification.</summary>
    public class NotificationUserEventArgs : EventArgs
    {
        public SnmpUser User { get; set; }

        public SnmpContextInformation Context { get; } = new SnmpContextInformation();

        public string RemoteAddress { get; internal set; }

        public string Username { get; internal set; }

        public byte[] EngineID { get; internal set; }
    }

    /// <summary>Receives notifications on the endpoints in PortBindings: adding one listens there, removing one stops.</summary>
    public class TrapListener : IDisposable
    {
        public TrapListener()
        {
            PortBindings = new Bindings(this);
        }

        public event EventHandler<TrapEventArgs> Trap;

        public event EventHandler<NotificationEventArgs> Notify;

        public event EventHandler<InformEventArgs> Inform;

        public event EventHandler<NotificationUserEventArgs> NotificationUser;

        public event EventHandler<BadMessageEventArgs> BadMessage;

        public event EventHandler<TrapListenerNetworkErrorArgs> NetworkError;

        public ICollection<IPEndPoint> PortBindings { get; }

        public void Dispose()
        {
            PortBindings.Clear();
        }

        private void Listen(UdpClient client)
        {
            while (true)
            {
                IPEndPoint sender = null;
                byte[] data;
                try
                {
                    data = client.Receive(ref sender);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException e)
                {
                    if (client.Client == null) return;
                    NetworkError?.Invoke(this, new TrapListenerNetworkErrorArgs { Exception = e });
                    continue;
                }

                IPAddress address = sender.Address.IsIPv4MappedToIPv6 ? sender.Address.MapToIPv4() : sender.Address;
                string remote = address.ToString();
                try
                {
                    Handle(client, sender, remote, data);
                }
                catch (Exception e)
                {
                    BadMessage?.Invoke(this, new BadMessageEventArgs { RemoteAddress = remote, RemotePort = sender.Port, Exception = e });
                }
            }
        }

        private void Handle(UdpClient client, IPEndPoint sender, string remote, byte[] data)
        {
            SnmpMessage message;
            switch (SnmpMessage.GetVersion(data))
            {
                case 0: message = new SnmpVersion1(); break;
                case 1: message = new SnmpVersion2C(); break;
                case 3:
                    var v3 = new SnmpVersion3();
                    v3.Decode(data);
                    var ask = new NotificationUserEventArgs { RemoteAddress = remote, Username = v3.Header.Username, EngineID = v3.Header.AuthoritiveEngineInformation.EngineID };
                    NotificationUser?.Invoke(this, ask);
                    if (ask.User == null) throw new SnmpException("No user to decode the SNMPv3 notification of " + v3.Header.Username);
                    if (ask.User.Username != v3.Header.Username) throw new SnmpException("Unknown user " + v3.Header.Username);
                    v3.Header.AuthenticationAlgorithm = ask.User.AuthenticationAlgorithm;
                    v3.Header.PrivacyAlgorithm = ask.User.PrivacyAlgorithm;
                    v3.Decode(data, ask.User.AuthenticationPassword, ask.User.PrivacyPassword);
                    if (v3.PDU == null) throw new SnmpException("The SNMPv3 notification could not be decrypted");
                    message = v3;
                    break;
                default: throw new SnmpException("Unsupported SNMP version");
            }
            if (!(message is SnmpVersion3)) message.Decode(data);

            switch (message.PDU.Type)
            {
                case PduType.TrapV2:
                    Notify?.Invoke(this, new NotificationEventArgs { RemoteAddress = remote, RemotePort = sender.Port, Notification = message.PDU });
                    break;
                case PduType.Inform:
                    CommonPduBase inform = message.PDU;
                    message.PDU = new ResponsePdu { RequestID = inform.RequestID, Variables = inform.Variables };
                    // An SNMPv3 inform would need this listener to be an authoritative engine: only
                    // unauthenticated ones are answered, others end as BadMessage.
                    byte[] response = message.Encode();
                    client.Send(response, response.Length, sender);
                    Inform?.Invoke(this, new InformEventArgs { RemoteAddress = remote, RemotePort = sender.Port, Inform = inform });
                    break;
                case PduType.Trap:
                    Trap?.Invoke(this, new TrapEventArgs { RemoteAddress = remote, RemotePort = sender.Port, Trap = message.PDU });
                    break;
                default:
                    throw new SnmpException("Not a notification: " + message.PDU.Type);
            }
        }

        private sealed class Bindings : Collection<IPEndPoint>
        {
            private readonly TrapListener owner;
            private readonly List<UdpClient> clients = new List<UdpClient>();

            public Bindings(TrapListener owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, IPEndPoint item)
            {
                var client = new UdpClient(item);
                clients.Insert(index, client);
                base.InsertItem(index, item);
                new Thread(() => owner.Listen(client)) { IsBackground = true, Name = "TrapListener " + item }.Start();
            }

            protected override void RemoveItem(int index)
            {
                clients[index].Close();
                clients.RemoveAt(index);
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
                base.ClearItems();
            }

            protected override void SetItem(int index, IPEndPoint item)
            {
                RemoveItem(index);
                InsertItem(index, item);
            }
        }
    }
}
