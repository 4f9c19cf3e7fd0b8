using System;
using System.Collections.Concurrent;
using System.Net;
using NetToolWorks.Snmp;
using PrinterStandIn;
using Xunit;
using static GalneVex.NetLibDeviceCredentials;

namespace GalneVex.Tests
{
    public class SnmpTrapperTests : IDisposable
    {
        private readonly BlockingCollection<SnmpEventInfo> received = new BlockingCollection<SnmpEventInfo>();
        private readonly int port = StandIn.FreePort();

        public SnmpTrapperTests()
        {
            SnmpTrapper.Instance.Unregister();
            SnmpTrapper.Instance.Port = port;
        }

        public void Dispose()
        {
            SnmpTrapper.Instance.Unregister();
        }

        private SnmpEventInfo Next()
        {
            Assert.True(received.TryTake(out SnmpEventInfo info, 5000), "no event arrived");
            return info;
        }

        private bool NothingArrives() => !received.TryTake(out _, 500);

        [Fact]
        public void TrapAndInformReachTheRegisteredCallback()
        {
            SnmpTrapper.Instance.Register(IPAddress.Loopback, received.Add);
            StandIn.Device.SendTrap(port, "Paper jam");
            SnmpEventInfo trap = Next();
            Assert.Equal(IPAddress.Loopback, trap.Source);
            Assert.Equal("Paper jam", (string)trap.List[Device.AlertOid]);
            Assert.Equal(Device.TrapOid, (string)trap.List["1.3.6.1.6.3.1.1.4.1.0"]);

            Assert.True(StandIn.Device.SendInform(port, "Toner low", 5000));
            Assert.Equal("Toner low", (string)Next().List[Device.AlertOid]);

            StandIn.Device.SendV1Trap(port, "Cover open");
            Assert.Equal("Cover open", (string)Next().List[Device.AlertOid]);

            SnmpTrapper.Instance.Unregister();
            StandIn.Device.SendTrap(port, "After unregister");
            Assert.True(NothingArrives());
        }

        [Fact]
        public void TrapFromAnUnregisteredAddressIsDropped()
        {
            SnmpTrapper.Instance.Register(IPAddress.Parse("127.0.0.9"), received.Add);
            StandIn.Device.SendTrap(port, "Paper jam");
            Assert.True(NothingArrives());
        }

        [Fact]
        public void V3TrapIsDecodedWithTheRegisteredUser()
        {
            var credentials = new NetLibDeviceCredentials
            {
                SnmpV3Username = "shaaes",
                SnmpV3AuthenticationPassword = "shaauthpass",
                SnmpV3PrivacyPassword = "aespriv123",
                SnmpV3AuthenticationProtocol = SnmpV3AuthenticationProtocolType.SHA,
                SnmpV3PrivacyProtocol = SnmpV3PrivacyProtocolType.AES
            };
            SnmpTrapper.Instance.Register(IPAddress.Loopback, credentials, received.Add);
            // Another device's user does not take the place of this one's.
            SnmpTrapper.Instance.Register(IPAddress.Parse("127.0.0.9"), new NetLibDeviceCredentials { SnmpV3Username = "md5des", SnmpV3AuthenticationPassword = "md5authpass", SnmpV3PrivacyPassword = "despriv123" }, received.Add);
            StandIn.Device.SendTrap(port, "Door open", new SnmpUser("shaaes", "shaauthpass", "aespriv123", SnmpAuthenticationAlgorithm.SHA, SnmpPrivacyAlgorithm.Aes));
            Assert.Equal("Door open", (string)Next().List[Device.AlertOid]);

            // A wrong password is a bad message: the callback hears of it without the varbinds.
            StandIn.Device.SendTrap(port, "Door open", new SnmpUser("shaaes", "wrongpass1", "aespriv123", SnmpAuthenticationAlgorithm.SHA, SnmpPrivacyAlgorithm.Aes));
            Assert.Empty(Next().List);
        }
    }
}
