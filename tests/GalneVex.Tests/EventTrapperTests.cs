using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using PrinterStandIn;
using Xunit;

namespace GalneVex.Tests
{
    public class EventTrapperTests
    {
        private static readonly IPAddress Other = IPAddress.Parse("127.0.0.9");
        private readonly BlockingCollection<EventInfo> received = new BlockingCollection<EventInfo>();

        private EventInfo Next()
        {
            Assert.True(received.TryTake(out EventInfo info, 10000), "no event arrived");
            Assert.Equal(StandIn.Device.Settings.Address, info.Source);
            return info;
        }

        private bool NothingArrives() => !received.TryTake(out _, 500);

        [Fact]
        public void HttpEventReachesTheCallback()
        {
            string prefix = $"http://127.0.0.1:{StandIn.FreePort()}/events/";
            HttpEventTrapper.Instance.Register(Other, received.Add, prefix);
            Assert.Equal(202, StandIn.Device.SendHttpEvent(prefix, "from elsewhere"));
            Assert.True(NothingArrives());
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
            Assert.StartsWith("TcpEventSink: HTTP/1.1 200 OK", StandIn.Device.SendTcpEvent(first, "from elsewhere"));
            Assert.True(NothingArrives());
            TcpEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, second);
            Assert.StartsWith("TcpEventSink: HTTP/1.1 200 OK", StandIn.Device.SendTcpEvent(second, "Paper jam"));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            TcpEventTrapper.Instance.Unregister();
            Assert.Throws<System.Net.Sockets.SocketException>(() => StandIn.Device.SendTcpEvent(second, "after unregister"));
        }

        [Fact]
        public void UdpEventReachesTheCallbackOfTheLatestPort()
        {
            int first = StandIn.FreePort(), second = StandIn.FreePort();
            UdpEventTrapper.Instance.Register(Other, received.Add, first);
            Assert.Equal("HTTP/1.1 200 OK", StandIn.Device.SendUdpEvent(first, "from elsewhere", 5000));
            Assert.True(NothingArrives());
            UdpEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, second);
            Assert.Equal("HTTP/1.1 200 OK", StandIn.Device.SendUdpEvent(second, "Paper jam", 5000));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            UdpEventTrapper.Instance.Unregister();
            Assert.Null(StandIn.Device.SendUdpEvent(second, "after unregister", 500));
            Assert.True(NothingArrives());
        }

        [Fact]
        public void TlsEventReachesTheCallbackOfTheLatestPort()
        {
            // Mono's current-user store "MY" keeps the private key only when it is imported with the certificate.
            X509Certificate2 certificate = Certificates.Create("SPIJetDirectCert");
            Mono.Security.X509.X509StoreManager.CurrentUser.Open("MY", true).Import(new Mono.Security.X509.X509Certificate(certificate.RawData) { RSA = (RSA)certificate.PrivateKey });
            int first = StandIn.FreePort(), second = StandIn.FreePort();
            SslEventTrapper.Instance.Register(Other, received.Add, first);
            Assert.StartsWith("HTTP/1.1 200 OK", StandIn.Device.SendHttpsEvent(first, "from elsewhere"));
            Assert.True(NothingArrives());
            SslEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, second);
            Assert.StartsWith("HTTP/1.1 200 OK", StandIn.Device.SendHttpsEvent(second, "Paper jam"));
            Assert.Equal("Paper jam", (string)Next().List[EventTrapper.ContentKey]);
            SslEventTrapper.Instance.Unregister();
            Assert.Throws<System.Net.Sockets.SocketException>(() => StandIn.Device.SendHttpsEvent(second, "after unregister"));
        }

        [Fact]
        public void SoapEventReachesTheCallbackAsXml()
        {
            string uri = $"http://127.0.0.1:{StandIn.FreePort()}/events";
            WsEventTrapper.Instance.Register(Other, received.Add, uri);
            Assert.Contains("WsEventSink: Message processed", StandIn.Device.SendSoapEvent(uri, "<Alert/>"));
            Assert.True(NothingArrives());
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add);
            string response = StandIn.Device.SendSoapEvent(uri, "<Alert xmlns=\"urn:galnevex:alerts\"><Code>PaperJam</Code></Alert>");
            Assert.Contains("WsEventSink: Message processed", response);
            var body = (XElement)Next().List[EventTrapper.ContentKey];
            Assert.Equal("PaperJam", body.Value);
            WsEventTrapper.Instance.Unregister();
            Assert.ThrowsAny<Exception>(() => StandIn.Device.SendSoapEvent(uri, "<Alert/>"));
        }

        [Fact]
        public void SoapEventsArriveAgainAfterReregistering()
        {
            string uri = $"http://127.0.0.1:{StandIn.FreePort()}/events", again = $"http://127.0.0.1:{StandIn.FreePort()}/again";
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, uri);
            WsEventTrapper.Instance.Unregister();
            WsEventTrapper.Instance.Register(StandIn.Device.Settings.Address, received.Add, again);
            Assert.Contains("WsEventSink: Message processed", StandIn.Device.SendSoapEvent(again, "<Alert><Code>PaperJam</Code></Alert>"));
            Assert.Equal("PaperJam", ((XElement)Next().List[EventTrapper.ContentKey]).Value);
            WsEventTrapper.Instance.Unregister();
        }
    }
}
