using System.Xml.Linq;
using Xunit;

namespace GalneVex.Tests
{
    public class DsmpManagerTests
    {
        private static DsmpSetting Setting(string element, string attribute, string value = null) => new DsmpSetting(element, attribute, value)
        {
            DeviceCredentials = new NetLibDeviceCredentials { AdminPassword = StandIn.Device.Settings.AdminPassword }
        };

        [Fact]
        public void ReadsAndWritesTheMfpRecord()
        {
            var manager = new DsmpManager();
            Assert.Equal("SN0001", manager.GetSettingValue(StandIn.Address, Setting("MfpRecord.DeviceInfo", "SerialNumber")));
            manager.SetSettingValue(StandIn.Address, Setting("MfpRecord.NetworkSettings", "IdleTimeout", "300"));
            manager.SetSettingValue(StandIn.Address, Setting("MfpRecord.Contact", null, "desk@example.com"));
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal("300", (string)StandIn.Device.MfpRecord.Element("NetworkSettings").Attribute("IdleTimeout"));
            Assert.Equal("desk@example.com", StandIn.Device.MfpRecord.Element("Contact").Value);
        }

        [Fact]
        public void RefusedSetFailsVerification()
        {
            var manager = new DsmpManager();
            manager.SetSettingValue(StandIn.Address, Setting("MfpRecord.DeviceInfo", "SerialNumber", "SN9999"));
            Assert.Throws<DsmpSettingVerifyException>(() => manager.WriteBackCache(StandIn.Address));
            Assert.Equal("SN0001", (string)StandIn.Device.MfpRecord.Element("DeviceInfo").Attribute("SerialNumber"));
        }

        [Fact]
        public void AddsTheKerberosDomainNamedByTheHint()
        {
            var manager = new DsmpManager();
            var setting = Setting("MfpRecord.AuthenticationSettings.DeviceKrb5Info.DomainList.Domain.Krb5AccessInfo", "ServerName", "kdc.corp.local");
            setting.DomainNameHint = "corp.local";
            manager.SetSettingValue(StandIn.Address, setting);
            manager.WriteBackCache(StandIn.Address);
            // Exactly one Domain is expected afterwards, so the starting EXAMPLE.COM entry must
            // not remain beside the new one. Its name is the hint upper-cased: "corp.local"
            // becomes "CORP.LOCAL".
            var domain = Assert.Single(StandIn.Device.MfpRecord.Descendants("Domain"));
            Assert.Equal("CORP.LOCAL", (string)domain.Attribute("Name"));
            Assert.Equal("kdc.corp.local", (string)domain.Element("Krb5AccessInfo").Attribute("ServerName"));
        }

        [Fact]
        public void DssControlFollowsTheServerAddress()
        {
            var credentials = new NetLibDeviceCredentials { AdminPassword = StandIn.Device.Settings.AdminPassword };
            Assert.False(new DsmpManager().IsControlledByDss(StandIn.Address, credentials));
            StandIn.Device.Settings.DsmpServerIpAddress = "127.0.0.5";
            try
            {
                Assert.True(new DsmpManager().IsControlledByDss(StandIn.Address, credentials));
            }
            finally
            {
                StandIn.Device.Settings.DsmpServerIpAddress = "0.0.0.0";
            }
        }
    }
}
