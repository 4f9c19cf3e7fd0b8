namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Receives device events as HTTP requests over TLS (Singleton)
    /// </summary>
    public class SslEventTrapper : EventTrapper
    {
        private static readonly SslEventTrapper singletonInstance = new SslEventTrapper();

        private TcpListener listener;

        private SslEventTrapper()
        {
        }

        public static SslEventTrapper Instance
        {
            get { return singletonInstance; }
        }

        /// <summary>
        /// Accepts a TLS connection and reads the HTTP request body
        /// </summary>
        /// <returns>the event, or null when not registered</returns>
        public override EventInfo GetEventInfo()
        {
            if (listener == null)
            {
                return null;
            }

            EventInfo eventInfo = new EventInfo();
            TcpClient client = listener.AcceptTcpClient();
            // The connection is closed once the request is read, whatever its outcome.
            SslStream sslStream = new SslStream(client.GetStream());
            IPEndPoint remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            try
            {
                // A certificate with this subject must be in the current user's store; if none is
                // found the value is null and the handshake fails.
                sslStream.AuthenticateAsServer(GetCertificateBySubject("SPIJetDirectCert"));
                // ParseHttpRequest returns null for a bad request; a null content is not passed on
                // as an event.
                eventInfo.List.Add(ContentKey, ParseHttpRequest(sslStream));
            }
            catch (Exception e)
            {
                // A connection that fails, in the handshake or while the request is read, gives
                // no content.
                Log.DebugFormat("Failed to read an event: {0}", e.Message);
                eventInfo.List[ContentKey] = null;
            }
            finally
            {
                client.Close();
            }

            if (remoteEndPoint != null)
            {
                eventInfo.Source = remoteEndPoint.Address;
            }

            Log.DebugFormat("Received: {0}", eventInfo.List[ContentKey]);
            Log.Debug(eventInfo.ToString());
            Log.Debug("Signal receipt of event message");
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
            // Replaces any earlier listener, so only the most recent port is served.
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

        /// <summary>
        /// Reads the HTTP request, answers it and returns its body
        /// </summary>
        /// <param name="stream">the connection stream</param>
        /// <returns>the request body, or null on a bad request</returns>
        private string ParseHttpRequest(Stream stream)
        {
            StreamReader reader = new StreamReader(stream);
            StreamWriter writer = new StreamWriter(stream);
            writer.AutoFlush = true;

            // ReadLine returns null when the peer closes, which is a bad request too.
            string line = reader.ReadLine();
            string[] requestLine = line?.Split(' ');
            if (requestLine?.Length != 3)
            {
                Log.Debug("Unsupported protocol version received from");
                writer.WriteLine("HTTP/1.1 400 BAD REQUEST" + Environment.NewLine);
                return null;
            }

            string method = requestLine[0];
            if (method != "GET" && method != "POST" && method != "PUT")
            {
                Log.Debug("Unsupported method received from");
                writer.WriteLine("HTTP/1.1 400 BAD REQUEST" + Environment.NewLine);
                return null;
            }

            string protocol = requestLine[2];
            if (protocol != "HTTP/1.1" && protocol != "HTTP/1.0")
            {
                Log.Debug("Unsupported protocol version received from");
                writer.WriteLine("HTTP/1.1 400 BAD REQUEST" + Environment.NewLine);
                return null;
            }

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The header loop ends on a blank line; a stream that ends early gives null, which
            // is a bad request.
            while ((line = reader.ReadLine()) != string.Empty)
            {
                string[] header = line?.Split(new[] { ':' }, 2);
                if (header?.Length != 2)
                {
                    Log.DebugFormat("Improper header received ({0})", line);
                    writer.WriteLine("HTTP/1.1 400 BAD REQUEST" + Environment.NewLine);
                    return null;
                }

                // A repeated header keeps only its last value; values keep the space that follows
                // the colon.
                headers[header[0]] = header[1];
            }

            if (headers.ContainsKey("Expect"))
            {
                // Sends an interim 100 reply to any Expect header, whatever its value.
                writer.WriteLine("HTTP/1.1 100 Continue" + Environment.NewLine);
            }

            // The body is read line by line, so line breaks are removed and the Content-Length
            // header is ignored.
            string body = reader.ReadLine();
            if (reader.Peek() > 0)
            {
                // The body ends on a blank line or when the peer closes.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    body += line;
                }

                // When more than one body line was read, a 200 line is sent here and again below,
                // so the client gets two status lines.
                writer.WriteLine("HTTP/1.1 200 OK" + Environment.NewLine);
            }

            writer.WriteLine("HTTP/1.1 200 OK" + Environment.NewLine);
            // Closing the writer also closes the TLS stream underneath it.
            writer.Close();
            return body;
        }
    }
}
