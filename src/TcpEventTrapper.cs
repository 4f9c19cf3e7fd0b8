namespace GalneVex
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Receives device events over TCP (Singleton)
    /// </summary>
    public class TcpEventTrapper : EventTrapper
    {
        private static readonly TcpEventTrapper singletonInstance = new TcpEventTrapper();

        private TcpListener listener;

        private TcpEventTrapper()
        {
        }

        public static TcpEventTrapper Instance
        {
            get { return singletonInstance; }
        }

        /// <summary>
        /// Accepts a connection, reads the message and acknowledges it
        /// </summary>
        /// <returns>the event, or null when not registered</returns>
        public override EventInfo GetEventInfo()
        {
            if (listener == null)
            {
                return null;
            }

            EventInfo eventInfo = new EventInfo();
            // Blocks until a connection arrives; Unregister stops the listener, which makes this
            // throw and ends the loop.
            TcpClient client = listener.AcceptTcpClient();
            NetworkStream stream = client.GetStream();
            IPEndPoint remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            if (remoteEndPoint != null)
            {
                eventInfo.Source = remoteEndPoint.Address;
            }

            StreamReader reader = new StreamReader(stream);
            // Takes what has arrived of the message, up to the size of the receive buffer.
            char[] content = new char[client.ReceiveBufferSize];
            eventInfo.List.Add(ContentKey, new string(content, 0, reader.Read(content, 0, content.Length)));

            StreamWriter writer = new StreamWriter(stream);
            // The reply line carries the "TcpEventSink:" text before the status, so it is not a
            // plain HTTP status line.
            writer.WriteLine("TcpEventSink: HTTP/1.1 200 OK");
            writer.Close();

            Log.DebugFormat("TcpEventSink: Received: {0}", eventInfo.List[ContentKey]);
            Log.Debug(eventInfo.ToString());
            Log.Debug("TcpEventSink: Signal receipt of event message");
            return eventInfo;
        }

        /// <summary>
        /// Starts listening on the port and registers the callback
        /// </summary>
        /// <param name="host">the device address</param>
        /// <param name="notify">the callback</param>
        /// <param name="port">the TCP port</param>
        public void Register(IPAddress host, EventNotify notify, int port)
        {
            Port = port;
            // A new registration replaces the listener, so only the most recent port is served.
            // The dispatch loop blocked on the old one ends with it, so a new loop serves this one.
            bool replaced = listener != null;
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }

            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Register(host, notify);
            if (replaced)
            {
                ThreadPool.QueueUserWorkItem(WorkLoop);
            }
        }

        /// <summary>
        /// Removes all callbacks and stops listening
        /// </summary>
        public new void Unregister()
        {
            base.Unregister();
            if (listener != null)
            {
                listener.Stop();
            }
        }
    }
}
