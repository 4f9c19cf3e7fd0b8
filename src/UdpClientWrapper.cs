/*
 * Wraps a UdpClient behind instance methods for blocking connect, send and receive plus a receive
 * timeout, and closes the socket on Dispose.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace GalneVex
{
    /// <summary>
    /// Wrap UDP client so that we can mock it for unit tests
    /// </summary>
    internal class UdpClientWrapper : IDisposable
    {
        private UdpClient internalClient;
        bool disposed;

        public UdpClientWrapper()
        {
            this.internalClient = new UdpClient();
        }

        public void Connect(string hostName, int port)
        {
            // Blocking mode is forced before each call because the socket's receive timeout
            // applies only to synchronous calls.
            this.internalClient.Client.Blocking = true;
            this.internalClient.Connect(hostName, port);
        }

        public int Send(byte[] data, int length)
        {
            this.internalClient.Client.Blocking = true;
            return this.internalClient.Send(data, length);
        }

        public Byte[] Receive(IPEndPoint remoteEndPoint)
        {
            this.internalClient.Client.Blocking = true;
            // The endpoint is passed by reference to this method's local copy, so the caller does
            // not see the sender's address.
            return this.internalClient.Receive(ref remoteEndPoint);
        }

        public int Timeout
        {
            get
            {
                // Returns 500 once the client has been closed, and otherwise the socket's value,
                // where 0 means wait without limit; a set after dispose is ignored.
                int timeout = 500;

                if (this.internalClient?.Client != null)
                {
                    timeout = this.internalClient.Client.ReceiveTimeout;
                }

                return timeout;
            }

            set
            {
                if (this.internalClient?.Client != null)
                {
                    this.internalClient.Client.ReceiveTimeout = value;
                }
            }
        }

        internal bool Disposed
        {
            get
            {
                // Reading this throws once the object is disposed, so it only ever returns false
                // and acts as a guard.
                if (disposed)
                {
                    throw new ObjectDisposedException("UdpClient");
                }

                return disposed;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // After the first call, later Dispose calls do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.internalClient != null)
                    {
                        this.internalClient.Close();
                        this.internalClient = null;
                    }
                }

                disposed = true;
            }
        }
    }
}
