using System.Collections.Generic;
using System.Linq;
using System.Net;
using PrinterStandIn;
using Xunit;
using static GalneVex.NetLibDeviceCredentials;

namespace GalneVex.Tests
{
    public class SnmpUsbTests
    {
        internal static DeviceAddress Usb(string deviceId = null) => new DeviceAddress
        {
            HostAddress = $"localhost:{StandIn.Device.Settings.UsbPort}/usb/{deviceId ?? StandIn.Device.Settings.UsbDeviceId}"
        };

        private static SnmpSetting Setting(SnmpVersionType version, string oid, string value = null, string community = null)
        {
            var credentials = StandIn.Credentials;
            if (community != null) credentials.SnmpReadCommunityName = community;
            credentials.SnmpV3Username = "shaaes";
            credentials.SnmpV3AuthenticationPassword = "shaauthpass";
            credentials.SnmpV3PrivacyPassword = "aespriv123";
            credentials.SnmpV3AuthenticationProtocol = SnmpV3AuthenticationProtocolType.SHA;
            credentials.SnmpV3PrivacyProtocol = SnmpV3PrivacyProtocolType.AES;
            return new SnmpSetting(oid, version, SnmpOidType.OctetString, value) { DeviceCredentials = credentials };
        }

        [Theory]
        [InlineData(SnmpVersionType.SnmpVersion1)]
        [InlineData(SnmpVersionType.SnmpVersion2C)]
        [InlineData(SnmpVersionType.SnmpVersion3)]
        public void ReadsWalksAndWritesThroughTheProxy(SnmpVersionType version)
        {
            var manager = new SnmpManager();
            Assert.Equal("GalneVex stand-in printer", manager.GetSettingValue(Usb(), Setting(version, "1.3.6.1.2.1.1.1.0")));

            var walk = Setting(version, "1.3.6.1.2.1.43.8.2.1.18");
            walk.GetOperation = SnmpGetOperationType.SnmpWalk;
            var rows = manager.GetSettingValue(Usb(), new List<SnmpSetting> { walk, Setting(version, "1.3.6.1.2.1.1.5.0") });
            Assert.Equal(new[] { "Tray 1", "Tray 2", "Tray 3" }, rows.Where(r => r.Oid.StartsWith(walk.Oid)).Select(r => r.Value));

            string contact = "usb " + version;
            manager.SetSettingValue(Usb(), Setting(version, "1.3.6.1.2.1.1.4.0", contact));
            manager.WriteBackCache(Usb());
            Assert.Equal(contact, StandIn.Device.Agent["1.3.6.1.2.1.1.4.0"].ToString());
        }

        [Fact]
        public void RawAddressReachesTheSameDevice()
        {
            var raw = new DeviceAddress { HostAddress = $"usb.printhost.{StandIn.Device.Settings.UsbPort}.{StandIn.Device.Settings.UsbDeviceId}" };
            Assert.Equal(Usb().HostAddress, raw.HostAddress);
            Assert.Equal("GalneVex stand-in printer", new SnmpManager().GetSettingValue(raw, Setting(SnmpVersionType.SnmpVersion2C, "1.3.6.1.2.1.1.1.0")));
        }

        [Fact]
        public void ProxyFailuresMapToTypedExceptions()
        {
            var manager = new SnmpManager();
            Assert.Throws<EapDeviceTimeoutException>(() => manager.GetSettingValue(Usb("0000000000000000"), Setting(SnmpVersionType.SnmpVersion2C, "1.3.6.1.2.1.1.1.0")));
            Assert.Throws<SnmpReadAuthenticationException>(() => manager.GetSettingValue(Usb(), Setting(SnmpVersionType.SnmpVersion1, "1.3.6.1.2.1.1.1.0", community: "wrong")));
            var missing = Assert.Throws<SnmpSettingException>(() => manager.GetSettingValue(Usb(), Setting(SnmpVersionType.SnmpVersion1, "1.3.6.1.2.1.1.99.0")));
            Assert.Equal("NoSuchName error at index 1", missing.Message);

            // A proxy that answers 400 fails the read, in every version and in v3's engine discovery.
            int port = StandIn.FreePort();
            var proxy = new HttpServer(new IPEndPoint(IPAddress.Loopback, port), null, request => HttpResponse.Text("Bad request", "text/plain", 400));
            proxy.Start();
            try
            {
                var address = new DeviceAddress { HostAddress = $"localhost:{port}/usb/{StandIn.Device.Settings.UsbDeviceId}" };
                Assert.Throws<EapNetworkException>(() => manager.GetSettingValue(address, Setting(SnmpVersionType.SnmpVersion2C, "1.3.6.1.2.1.1.1.0")));
                Assert.Throws<EapNetworkException>(() => manager.GetSettingValue(address, Setting(SnmpVersionType.SnmpVersion3, "1.3.6.1.2.1.1.1.0")));
            }
            finally
            {
                proxy.Stop();
            }
        }
    }
}
