namespace GalneVex
{
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Text;

    /// <summary>
    /// Receives device events as UDP datagrams (Singleton)
    /// </summary>
    public class UdpEventTrapper : EventTrapper
    {
        private static readonly UdpEventTrapper singletonInstance = new UdpEventTrapper();

        private Socket server;

        private UdpEventTrapper()
        {
        }

        public static UdpEventTrapper Instance
        {
            get { return singletonInstance; }
        }

        /// <summary>
        /// Waits for a datagram and acknowledges it
        /// </summary>
        /// <returns>the event, or null when not registered</returns>
        public override EventInfo GetEventInfo()
        {
            if (server == null)
            {
                return null;
            }

            EventInfo eventInfo = new EventInfo();
            // 65535 bytes is the largest UDP payload, so a datagram is never cut short.
            byte[] buffer = new byte[65535];
            // The local endpoint only gives ReceiveFrom an endpoint of the right type; it is
            // overwritten with the sender.
            EndPoint remoteEndPoint = server.LocalEndPoint;
            int received = server.ReceiveFrom(buffer, ref remoteEndPoint);

            // Decoded as ASCII, so bytes above 0x7F do not come through unchanged.
            eventInfo.List[ContentKey] = Encoding.ASCII.GetString(buffer, 0, received);
            Log.DebugFormat("UdpEventSink: Received: {0}", eventInfo.List[ContentKey]);
            Log.Debug(eventInfo.ToString());

            // Replies with an HTTP-style status line as a plain datagram to the sender.
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK");
            int sent = server.SendTo(response, remoteEndPoint);
            eventInfo.Source = ((IPEndPoint)remoteEndPoint).Address;
            Log.DebugFormat("UdpEventSink: Successfully sent {0} bytes to client {1}", sent, eventInfo.Source);
            Log.Debug("UdpEventSink: Signal receipt of event message");
            return eventInfo;
        }

        /// <summary>
        /// Binds to the port and registers the callback
        /// </summary>
        /// <param name="host">the device address</param>
        /// <param name="notify">the callback</param>
        /// <param name="port">the UDP port</param>
        public void Register(IPAddress host, EventNotify notify, int port)
        {
            Port = port;
            // A new registration replaces the socket, so only the most recent port is bound.
            // The dispatch loop blocked on the old one ends with it, so a new loop serves this one.
            bool replaced = server != null;
            if (server != null)
            {
                server.Close();
                server = null;
            }

            server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            server.Bind(new IPEndPoint(IPAddress.Any, port));
            Register(host, notify);
            if (replaced)
            {
                ThreadPool.QueueUserWorkItem(WorkLoop);
            }
        }

        /// <summary>
        /// Removes all callbacks and closes the socket
        /// </summary>
        public new void Unregister()
        {
            base.Unregister();
            if (server != null)
            {
                // The socket is closed but the field is kept, so GetEventInfo still uses it and
                // fails, which ends the loop through its catch.
                server.Close();
            }
        }
    }
}
