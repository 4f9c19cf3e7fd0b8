using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace GalneVex.SnmpUdp
{
    /// <summary>
    /// Sends one SNMP datagram and retries on silence. Each wait grows according to
    /// CalculateUdpTimeout.
    /// </summary>
    internal static class SnmpUdpClient
    {
        /// <summary>
        /// sends a datagram to a host at Port 161
        /// and waits for a response. If no response is received within a set timeout,
        /// the attempt is repeated.
        ///
        /// SNMP Agent usually listens at UDP port 161
        /// SNMP Trap listens at UDP port 162
        ///
        /// Specifying a host that resolves an IPv6 address would throw an Exception.
        /// Care must be taken not to attempt to connect to an invalid host name.
        /// In that case, DNS server will take a long time to reply back in failure mode.
        /// </summary>
        /// <param name="host">Everything that could be resolved by DNS as an address.</param>
        /// <param name="data">an SNMP packet.</param>
        /// <param name="timeout">the timeout in milliseconds.</param>
        /// <param name="totalAttempts">the number of datagram attempts.</param>
        /// <returns>Response bytes of the request otherwise a null.</returns>
        public static byte[] Request(string host, byte[] data, int timeout, int totalAttempts)
        {
            // Stays null when every attempt fails, when the send is short, or when totalAttempts
            // is zero or negative, because the loop then never runs.
            byte[] response = null;
            //Responses could be obtained from different hosts.
            //Supported - AddressFamily.InterNetwork, AddressFamily.InterNetworkV6
            var hostAddresses = new List<IPAddress>();
            IPAddress address;
            // A literal address skips DNS. A name is resolved once here, and all of its addresses
            // are kept so a reply from any of them counts as expected.
            if (!IPAddress.TryParse(host, out address))
            {
                //needs DNS look up for valid IP addresses (v6, v4)
                var hostEntry = Dns.GetHostEntry(host);
                if (hostEntry != null)
                {
                    hostAddresses.AddRange(hostEntry.AddressList);
                }
                else
                {
                    return(null);
                }
            }
            else
            {
                hostAddresses.Add(address);
            }

            using (var client = new UdpClientWrapper())
            {
                // Connecting fixes the destination, so Send needs no endpoint on each attempt. The
                // name is resolved again here, apart from the lookup above.
                client.Connect(host, SnmpManager.SnmpAgentPort);

                for (var attempt = 0; attempt < totalAttempts; attempt++)
                {
                    //If Send op is unsuccessful, return the response.
                    if (client.Send(data, data.Length) != data.Length)
                    {
                        EapLog.GalneVexLog.Error(string.Format("src=SnmpUdpClient, " +
                                                                        "method=Request, " +
                                                                        "address={0}, ", host) +
                                                          "message=Error sending full packet.");
                        break;
                    }

                    // Any address and port zero act only as a placeholder. Receive is expected to
                    // fill in the real sender.
                    var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                    //If Receive op is unsuccessful, return the response.
                    client.Timeout = CalculateUdpTimeout(timeout, attempt);
                    try
                    {
                        response = client.Receive(remoteEndPoint);
                        // A reply from an unexpected address is logged but still accepted, and it
                        // ends the retries.
                        if (!hostAddresses.Contains(remoteEndPoint.Address))
                        {
                            EapLog.GalneVexLog.Warn(string.Format("src=SnmpUdpClient, " +
                                                                           "method=Request, " +
                                                                           "address={0}, ", host) +
                                                             string.Format("message=Received response from a " +
                                                                           "different host address:{0}", remoteEndPoint.Address));
                        }

                        if (response != null)
                        {
                            break;
                        }
                    }
                    catch (SocketException socketException)
                    {
                        EapLog.GalneVexLog.Error(string.Format("src=SnmpUdpClient, " +
                                                                        "method=Request, " +
                                                                        "address={0}, ", host) +
                                                          string.Format("message=Exception SocketErrorCode={0}",
                                                              socketException.SocketErrorCode));
                        // Clearing the response makes a failed final attempt return null, not data
                        // left from an earlier attempt.
                        response = null;
                    }
                    catch (Exception ex)
                    {
                        EapLog.GalneVexLog.Error(string.Format("src=SnmpUdpClient, " +
                                                                        "method=Request, " +
                                                                        "address={0}, ", host) +
                                                          string.Format("message=Exception of type {0} with message: {1}",
                                                              ex.GetType(),
                                                              ex.Message));
                        response = null;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Calculates timeout in ms for UDP client request.
        /// </summary>
        /// <param name="timeout">The initial timeout in ms.</param>
        /// <param name="attempt">attempt that is currently going to be made.</param>
        /// <returns></returns>
        internal static int CalculateUdpTimeout(int timeout, int attempt)
        {
            switch (attempt)
            {
                case 0:
                case 1:
                    {
                        return timeout;
                    }
                case 2:
                    {
                        return timeout * 2;
                    }
                default:
                    {
                        if (attempt >= 3)
                        {
                            return timeout * 4;
                        }
                        return timeout;
                    }
            }
        }
    }
}
