using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace GalneVex.Tests
{
    public class SnmpManagerTests
    {
        private static SnmpSetting Setting(string oid, SnmpVersionType version = SnmpVersionType.SnmpVersion2C, SnmpOidType type = SnmpOidType.OctetString, string value = null)
        {
            // All settings share one set of credentials for the device.
            return new SnmpSetting(oid, version, type, value) { DeviceCredentials = StandIn.Credentials };
        }

        [Theory]
        [InlineData(SnmpVersionType.SnmpVersion1)]
        [InlineData(SnmpVersionType.SnmpVersion2C)]
        public void ReadsOneSetting(SnmpVersionType version)
        {
            Assert.Equal("GalneVex stand-in printer", new SnmpManager().GetSettingValue(StandIn.Address, Setting("1.3.6.1.2.1.1.1.0", version)));
        }

        [Fact]
        public void WalkSettingInABatchReadsTheSameRowsTwice()
        {
            var manager = new SnmpManager();
            var settings = new List<SnmpSetting> { Setting("1.3.6.1.2.1.43.8.2.1.18"), Setting("1.3.6.1.2.1.1.5.0") };
            // The first setting walks a column and the second is a plain get. The walk gives three
            // rows, so four results in all.
            settings[0].GetOperation = SnmpGetOperationType.SnmpWalk;
            var first = manager.GetSettingValue(StandIn.Address, settings).Select(s => s.Oid + "=" + s.Value).ToList();
            var second = manager.GetSettingValue(StandIn.Address, settings).Select(s => s.Oid + "=" + s.Value).ToList();
            Assert.Equal(4, first.Count);
            Assert.Contains("1.3.6.1.2.1.43.8.2.1.18.1.3=Tray 3", first);
            // A second read of the same batch must give the same rows, order aside, so nothing
            // left over from the first walk changes it.
            Assert.Equal(first.OrderBy(s => s), second.OrderBy(s => s));
        }

        [Theory]
        [InlineData(SnmpVersionType.SnmpVersion1, false)]
        [InlineData(SnmpVersionType.SnmpVersion2C, false)]
        [InlineData(SnmpVersionType.SnmpVersion1, true)]
        [InlineData(SnmpVersionType.SnmpVersion2C, true)]
        public void WalkTakesOnlyTheSubtreeAndEndsAtTheEndOfTheMib(SnmpVersionType version, bool usb)
        {
            // The same walk rules must hold over USB as over the network.
            DeviceAddress address = usb ? SnmpUsbTests.Usb() : StandIn.Address;
            // Walking an empty column must not run into the next column, so only the plain get
            // comes back.
            var emptyColumn = Setting("1.3.6.1.2.1.43.8.2.1.1", version);
            // This subtree ends the MIB. The walk must stop there with exactly its four objects,
            // in order.
            var lastSubtree = Setting("1.3.6.1.4.1.99999.2", version);
            emptyColumn.GetOperation = lastSubtree.GetOperation = SnmpGetOperationType.SnmpWalk;
            var rows = new SnmpManager().GetSettingValue(address, new List<SnmpSetting> { emptyColumn, Setting("1.3.6.1.2.1.1.5.0", version) });
            Assert.Equal(new[] { "1.3.6.1.2.1.1.5.0" }, rows.Select(r => r.Oid));
            rows = new SnmpManager().GetSettingValue(address, new List<SnmpSetting> { lastSubtree });
            Assert.Equal(new[] { ".1.0", ".2.0", ".3.0", ".4.0" }.Select(row => lastSubtree.Oid + row), rows.Select(r => r.Oid));
        }

        [Fact]
        public void GetNextReturnsTheFollowingObject()
        {
            var setting = Setting("1.3.6.1.2.1.1.5.0");
            setting.GetOperation = SnmpGetOperationType.SnmpGetNext;
            var result = new SnmpManager().GetSetting(StandIn.Address, setting);
            // GetNext returns the object after the one asked for.
            Assert.Equal("1.3.6.1.2.1.1.6.0", result.Oid);

            // In a batch with no walk, a GetNext is sent as one and its row is kept.
            var column = Setting("1.3.6.1.2.1.43.8.2.1.18");
            column.GetOperation = SnmpGetOperationType.SnmpGetNext;
            var rows = new SnmpManager().GetSettingValue(StandIn.Address, new List<SnmpSetting> { column, Setting("1.3.6.1.2.1.1.5.0") });
            Assert.Equal("Tray 1", rows.Single(r => r.Oid == column.Oid + ".1.1").Value);
        }

        [Fact]
        public void BatchReadPrefersAQueuedWriteAndCachesDeviceValues()
        {
            var manager = new SnmpManager();
            // A set before write-back is only queued.
            manager.SetSettingValue(StandIn.Address, Setting("1.3.6.1.2.1.1.4.0", value: "queued@example.com"));
            var settings = new List<SnmpSetting> { Setting("1.3.6.1.2.1.1.4.0"), Setting("1.3.6.1.2.1.1.7.0", type: SnmpOidType.Integer) };
            // The batch returns the queued value instead of the device's value.
            var first = manager.GetSettingValue(StandIn.Address, settings);
            Assert.Equal("queued@example.com", first.Single(s => s.Oid == "1.3.6.1.2.1.1.4.0").Value);
            Assert.Equal("72", first.Single(s => s.Oid == "1.3.6.1.2.1.1.7.0").Value);
            // The value read from the device is cached, and GetValues returns it.
            Assert.Equal(new[] { "72" }, manager.GetValues(StandIn.Address, new List<SnmpSetting> { settings[1] }));
        }

        [Theory]
        [InlineData("1.3.6.1.2.1.1.5.0", SnmpOidType.OctetString, "renamed")]
        [InlineData("1.3.6.1.2.1.2.2.1.5.1", SnmpOidType.Gauge32, "1000000")]
        [InlineData("1.3.6.1.2.1.25.1.1.0", SnmpOidType.TimeTicks, "99")]
        [InlineData("1.3.6.1.4.1.99999.2.3.0", SnmpOidType.RealNumberString, "2.5")]
        public void WritesAndVerifiesASetting(string oid, SnmpOidType type, string value)
        {
            var manager = new SnmpManager();
            manager.SetSettingValue(StandIn.Address, Setting(oid, type: type, value: value));
            manager.WriteBackCache(StandIn.Address);
            // A fresh manager has no cache, so the value is read back from the device itself.
            Assert.Equal(value, new SnmpManager().GetSettingValue(StandIn.Address, Setting(oid, type: type)));
        }

        [Fact]
        public void RealNumbersAndHexStringsAreParsedTheSameInEveryCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so parsing "0.75" by the
            // current culture would go wrong.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                WritesAndVerifiesASetting("1.3.6.1.4.1.99999.2.3.0", SnmpOidType.RealNumberString, "0.75");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // An invalid hex digit raises SnmpSettingException.
            Assert.Throws<SnmpSettingException>(() => "0G".ToHexByteArray());
        }

        [Fact]
        public void WriteToAReadOnlyObjectFailsVerification()
        {
            var manager = new SnmpManager();
            manager.SetSettingValue(StandIn.Address, Setting("1.3.6.1.2.1.1.1.0", value: "changed"));
            // The device refuses the write. The error lists exactly one setting with NotWritable,
            // and the device keeps its value.
            var error = Assert.Throws<SnmpSettingVerifyException>(() => manager.WriteBackCache(StandIn.Address));
            Assert.Contains("NotWritable", error.SettingsErrorList.Single().Status.Message);
            Assert.Equal("GalneVex stand-in printer", StandIn.Device.Agent["1.3.6.1.2.1.1.1.0"].ToString());
        }

        [Theory]
        [InlineData(SnmpVersionType.SnmpVersion1)]
        [InlineData(SnmpVersionType.SnmpVersion2C)]
        public void MissingObjectIsASettingError(SnmpVersionType version)
        {
            // Both versions report a missing object as NoSuchName in the message.
            var error = Assert.Throws<SnmpSettingException>(() => new SnmpManager().GetSettingValue(StandIn.Address, Setting("1.3.6.1.2.1.1.99.0", version)));
            Assert.Contains("NoSuchName", error.Message);
        }

        [Fact]
        public void NoAgentIsANetworkTimeout()
        {
            var setting = Setting("1.3.6.1.2.1.1.1.0");
            // No agent answers at this address. The short timeout keeps the test quick, and the
            // wait ends as EapNetworkTimeoutException.
            setting.Timeout = SnmpTimeout.CreateWithMilliseconds(300);
            Assert.Throws<EapNetworkTimeoutException>(() => new SnmpManager().GetSettingValue(new DeviceAddress { HostAddress = "127.0.0.2" }, setting));
        }

        [Theory]
        [InlineData("1.3.6.1.4.1.99999.2.1.0", SnmpOidType.HexString, "0AFF10", "A1B2")]
        [InlineData("1.3.6.1.4.1.99999.2.2.0", SnmpOidType.IntegerString, "258", "65536")]
        [InlineData("1.3.6.1.4.1.99999.2.4.0", SnmpOidType.HPProprietaryOctetString, "PJL", "ON")]
        public void TypedOctetStringsConvertBothWays(string oid, SnmpOidType type, string initial, string written)
        {
            var manager = new SnmpManager();
            // Each typed octet string reads as text. The written text must read back unchanged
            // through the same manager.
            Assert.Equal(initial, manager.GetSettingValue(StandIn.Address, Setting(oid, type: type)));
            manager.SetSettingValue(StandIn.Address, Setting(oid, type: type, value: written));
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal(written, manager.GetSettingValue(StandIn.Address, Setting(oid, type: type)));
        }
    }
}
