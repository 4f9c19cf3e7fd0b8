using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PrinterStandIn;
using Xunit;

namespace GalneVex.Tests
{
    public class EventTrapperTests
    {
        private static readonly IPAddress Other = IPAddress.Parse("127.0.0.9");
        /// <summary>
        /// Callbacks add to this from the trappers' threads, and Next takes from it.
        /// BlockingCollection makes that hand-over thread-safe and lets Next wait.
        /// </summary>
        private readonly BlockingCollection<EventInfo> received = new BlockingCollection<EventInfo>();

        private EventInfo Next()
        {
            // Waits up to 10 seconds for one event and fails with "no event arrived" otherwise.
            // Each event must name the device's address as its source.
            Assert.True(received.TryTake(out EventInfo info, 10000), "no event arrived");
            Assert.Equal(StandIn.Device.Settings.Address, info.Source);
            return info;
        }

        /// <summary>
        /// Only proves that no event came within half a second.
        /// </summary>
        private bool NothingArrives() => !received.TryTake(out _, 500);

        [Fact]
        public void HttpEventReachesTheCallback()
        {
            string prefix = $"http://127.0.0.1:{StandIn.FreePort()}/events/";
            HttpEventTrapper.Instance.Register(Other, received.Add, prefix);
            // The trapper is expected to accept the post with 202 even though the event is
            // filtered out.
            Assert.Equal(202, StandIn.Device.SendHttpEvent(prefix, "from elsewhere"));
            Assert.True(NothingArrives());
            // No prefix is given here, yet the next send goes to the same prefix, so the earlier
            // prefix is expected to stay in use.
            HttpEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add);
            Assert.Equal(202, StandIn.Device.SendHttpEvent(prefix, "Paper jam"));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            HttpEventTrapper.Instance.Unregister();
        }

        [Fact]
        public void TcpEventReachesTheCallbackOfTheLatestPort()
        {
            int first = StandIn.FreePort(), second = StandIn.FreePort();
            TcpEventTrapper.Instance.Register(Other, received.Add, first);
            // The device's reply starts with the sink's name and then the HTTP status line, and it
            // comes even for a filtered event.
            Assert.StartsWith("TcpEventSink: HTTP/1.1 200 OK", StandIn.Device.SendTcpEvent(first, "from elsewhere"));
            Assert.True(NothingArrives());
            TcpEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, second);
            Assert.StartsWith("TcpEventSink: HTTP/1.1 200 OK", StandIn.Device.SendTcpEvent(second, "Paper jam"));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            TcpEventTrapper.Instance.Unregister();
            // After Unregister, the port no longer accepts connections, so sending throws
            // SocketException.
            Assert.Throws<System.Net.Sockets.SocketException>(() => StandIn.Device.SendTcpEvent(second, "after unregister"));
        }

        [Fact]
        public void UdpEventReachesTheCallbackOfTheLatestPort()
        {
            int first = StandIn.FreePort(), second = StandIn.FreePort();
            UdpEventTrapper.Instance.Register(Other, received.Add, first);
            // Waits up to 5000 ms for the UDP reply.
            Assert.Equal("HTTP/1.1 200 OK", StandIn.Device.SendUdpEvent(first, "from elsewhere", 5000));
            Assert.True(NothingArrives());
            UdpEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, second);
            Assert.Equal("HTTP/1.1 200 OK", StandIn.Device.SendUdpEvent(second, "Paper jam", 5000));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            UdpEventTrapper.Instance.Unregister();
            // With the trapper gone no reply comes, so the send returns null after 500 ms, and no
            // event is delivered.
            Assert.Null(StandIn.Device.SendUdpEvent(second, "after unregister", 500));
            Assert.True(NothingArrives());
        }

        private static void ImportTlsCertificate()
        {
            // Mono's current-user store "MY" keeps the private key only when it is imported with the certificate.
            X509Certificate2 certificate = Certificates.Create("SPIJetDirectCert");
            Mono.Security.X509.X509StoreManager.CurrentUser.Open("MY", true).Import(new Mono.Security.X509.X509Certificate(certificate.RawData) { RSA = (RSA)certificate.PrivateKey });
        }

        /// <summary>Connects over TLS, writes the text and closes the connection without reading.</summary>
        private static void SendOverTls(int port, string text)
        {
            // Binding the client to the device's address, on any free port, makes the connection
            // come from the source the trapper was registered for.
            using (var client = new TcpClient(new IPEndPoint(StandIn.Device.Settings.Address, 0)) { ReceiveTimeout = 10000 })
            {
                client.Connect(StandIn.Device.Settings.Address, port);
                // The validation callback returns true, so whatever certificate the trapper
                // presents is accepted without a trusted chain.
                var tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true);
                tls.AuthenticateAsClient(StandIn.Device.Settings.Address.ToString());
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                tls.Write(bytes, 0, bytes.Length);
                // Closing right after the write means the trapper sees the connection end without
                // any reply being read.
                tls.Close();
            }
        }

        [Fact]
        public void TlsEventReachesTheCallbackOfTheLatestPort()
        {
            ImportTlsCertificate();
            int first = StandIn.FreePort(), second = StandIn.FreePort();
            SslEventTrapper.Instance.Register(Other, received.Add, first);
            Assert.StartsWith("HTTP/1.1 200 OK", StandIn.Device.SendHttpsEvent(first, "from elsewhere"));
            Assert.True(NothingArrives());
            SslEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, second);
            Assert.StartsWith("HTTP/1.1 200 OK", StandIn.Device.SendHttpsEvent(second, "Paper jam"));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            SslEventTrapper.Instance.Unregister();
            // After Unregister the TLS port is closed too, and the send throws SocketException.
            Assert.Throws<System.Net.Sockets.SocketException>(() => StandIn.Device.SendHttpsEvent(second, "after unregister"));
        }

        [Fact]
        public void TlsConnectionsCutShortOrMalformedDoNotStopTheEvents()
        {
            ImportTlsCertificate();
            int port = StandIn.FreePort();
            SslEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, port);
            // Opens and closes a plain TCP connection with no TLS handshake at all.
            using (var noHandshake = new TcpClient(new IPEndPoint(StandIn.Device.Settings.Address, 0)))
            {
                noHandshake.Connect(StandIn.Device.Settings.Address, port);
            }
            // Then four broken requests follow: an empty one, a line that is not HTTP, headers
            // with no blank line after them, and a body whose length is never stated. The valid
            // event sent afterwards must still arrive.
            SendOverTls(port, string.Empty);
            SendOverTls(port, "BAD\r\n");
            SendOverTls(port, "POST /events HTTP/1.1\r\nHost: printer\r\n");
            SendOverTls(port, "POST /events HTTP/1.1\r\nHost: printer\r\n\r\nfirst\r\nsecond\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", StandIn.Device.SendHttpsEvent(port, "Paper jam"));
            // The body cut short may still come through; no event comes without content.
            EventInfo info;
            // Events before "Paper jam" are allowed only if they carry the cut-short body, its
            // lines joined without line breaks: "first\r\nsecond\r\n" gives "firstsecond". Any
            // other content fails the test.
            while ((string)(info = Next()).List[EventTrapper.ContentKey] != "Paper jam")
            {
                Assert.Equal("firstsecond", info.List[EventTrapper.ContentKey]);
            }
            SslEventTrapper.Instance.Unregister();
        }

        [Fact]
        public void EventsStillArriveAfterACallbackFails()
        {
            int port = StandIn.FreePort();
            // The callback records the event and then throws, so the next assertions show that an
            // exception in one callback does not stop later events.
            TcpEventTrapper.Instance.Register(StandIn.Device.Settings.Address, info => { received.Add(info); throw new InvalidOperationException("callback fails"); }, port);
            StandIn.Device.SendTcpEvent(port, "Paper jam");
            StandIn.Device.SendTcpEvent(port, "Toner low");
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            Assert.Equal("Toner low", (string)Next().List[EventTrapper.ContentKey]);
            TcpEventTrapper.Instance.Unregister();
        }

        [Fact]
        public void SoapEventsQueuedWhileACallbackRunsAllArrive()
        {
            string uri = $"http://127.0.0.1:{StandIn.FreePort()}/queued";
            // The callback blocks on this gate for up to 10 seconds, so all three sends below
            // happen while the first callback is still waiting.
            var callbackRuns = new ManualResetEventSlim();
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, info => { callbackRuns.Wait(10000); received.Add(info); }, uri);
            for (int code = 1; code <= 3; code++)
            {
                // Each send is expected to be acknowledged even though the callback has not
                // finished.
                Assert.Contains("WsEventSink: Message processed", StandIn.Device.SendSoapEvent(uri, $"<Alert><Code>{code}</Code></Alert>"));
            }
            callbackRuns.Set();
            // All three events must arrive in send order once the gate opens. The content is an
            // XElement, and its Value is the Code text.
            Assert.Equal(new[] { "1", "2", "3" }, new[] { Next(), Next(), Next() }.Select(info => ((XElement)info.List[EventTrapper.ContentKey]).Value));
            WsEventTrapper.Instance.Unregister();
        }

        [Fact]
        public void SoapEventReachesTheCallbackAsXml()
        {
            string uri = $"http://127.0.0.1:{StandIn.FreePort()}/events";
            WsEventTrapper.Instance.Register(Other, received.Add, uri);
            Assert.Contains("WsEventSink: Message processed", StandIn.Device.SendSoapEvent(uri, "<Alert/>"));
            Assert.True(NothingArrives());
            // No URI is given, so the earlier one is expected to stay in use for the send below.
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add);
            string response = StandIn.Device.SendSoapEvent(uri, "<Alert xmlns=\"urn:galnevex:alerts\"><Code>PaperJam</Code></Alert>");
            Assert.Contains("WsEventSink: Message processed", response);
            // The XElement's Value joins its text, so the Code element's "PaperJam" comes through
            // without any markup.
            var body = (XElement)Next().List[EventTrapper.ContentKey];
            Assert.Equal("PaperJam", body.Value);
            WsEventTrapper.Instance.Unregister();
            // After Unregister, the SOAP send is expected to fail, with any exception type.
            Assert.ThrowsAny<Exception>(() => StandIn.Device.SendSoapEvent(uri, "<Alert/>"));
        }

        [Fact]
        public void SoapEventsArriveAgainAfterReregistering()
        {
            string uri = $"http://127.0.0.1:{StandIn.FreePort()}/events", again = $"http://127.0.0.1:{StandIn.FreePort()}/again";
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, uri);
            // Registering, unregistering and then registering on a new URI must leave the trapper
            // serving the new one.
            WsEventTrapper.Instance.Unregister();
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, again);
            Assert.Contains("WsEventSink: Message processed", StandIn.Device.SendSoapEvent(again, "<Alert><Code>PaperJam</Code></Alert>"));
            Assert.Equal("PaperJam", ((XElement)Next().List[EventTrapper.ContentKey]).Value);
            WsEventTrapper.Instance.Unregister();
        }
    }
}
