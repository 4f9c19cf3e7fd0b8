/*
 * Exercises XmlRestManager against the device resources kept in StandIn.Device.Resources. Each
 * test builds a request with Setting and calls the manager. Write tests then read the resource
 * back through Stored, only after WriteBackCache has run. NewResource gives each test its own copy
 * of the network document, so one test's edits do not show up in another.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GalneVex.Tests
{
    public class XmlRestManagerTests
    {
        /// <summary>
        /// Read once when the class loads; this untouched document is what every NewResource copy
        /// starts from.
        /// </summary>
        private static readonly string Network = StandIn.Device.Resources["/dev/network.xml"];

        /// <summary>A resource of its own for one test, holding the initial network document.</summary>
        private static string NewResource()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call yields a fresh path
            // under /dev/.
            string path = "/dev/" + Guid.NewGuid().ToString("N") + ".xml";
            StandIn.Device.Resources[path] = Network;
            return path;
        }

        /// <summary>
        /// A null password falls back to the device's admin password, so only a test that passes
        /// one explicitly gets a mismatch.
        /// </summary>
        private static XmlRestSetting Setting(string path, string xpath, string value = null, string password = null)
        {
            return new XmlRestSetting(path, xpath)
            {
                Value = value,
                Scheme = "http",
                Port = StandIn.Device.Settings.HttpPort,
                DeviceCredentials = new NetLibDeviceCredentials { AdminPassword = password ?? StandIn.Device.Settings.AdminPassword }
            };
        }

        /// <summary>
        /// Parses the resource as the device now holds it and matches descendants by local name
        /// alone, so namespaces are ignored. It joins the values with "|": two Protocol elements
        /// read as "ipp|lpd", and no match reads as an empty string.
        /// </summary>
        private static string Stored(string path, string localName) => string.Join("|", XElement.Parse(StandIn.Device.Resources[path]).Descendants().Where(e => e.Name.LocalName == localName).Select(e => e.Value));

        [Fact]
        public void ReadsByGetAndByGetTicket()
        {
            string path = NewResource();
            var manager = new XmlRestManager();
            // The XPath matches both Protocol elements, and the test expects their values joined
            // with "|".
            Assert.Equal("ipp|lpd", manager.GetSettingValue(StandIn.Address, Setting(path, "//net:Protocols/dd:Protocol")));
            var ticket = Setting(path, "/net:Network/dd:Location");
            // The ticket read goes by POST with a ticket id instead of a plain GET of the path.
            ticket.GetOperation = XmlRestOperationType.HttpPost;
            ticket.GetTicketId = "Settings.GetTicket";
            Assert.Equal("Lab", manager.GetSettingValue(StandIn.Address, ticket));
            // Each matched Tray comes back as its own element, and the first child's value is
            // compared.
            Assert.Equal(new[] { "1", "2" }, manager.GetSettingCollection(StandIn.Address, Setting(path, "//net:Tray")).Select(t => t.Elements().First().Value));
        }

        [Fact]
        public void ProbeIsAnsweredByTheDevice()
        {
            // A probe needs no resource of its own: it uses path "/" and is sent to the probe
            // port.
            var probe = Setting("/", "//d:Name");
            probe.GetTicketId = "Settings.GetTicket";
            probe.Port = StandIn.Device.Settings.ProbePort;
            Assert.Equal("standin", new XmlRestManager().GetProbeMatchValue(StandIn.Address, probe));
        }

        [Fact]
        public void RawDataIsPutReadAndDeleted()
        {
            var manager = new XmlRestManager();
            var raw = Setting("/dev/" + Guid.NewGuid().ToString("N") + ".json", "/");
            raw.Scheme = "https";
            raw.Port = StandIn.Device.Settings.HttpsPort;
            manager.SetRawData(StandIn.Address, raw, "{\"tray\":2}", XmlRestOperationType.HttpPut);
            Assert.Equal("{\"tray\":2}", manager.GetRawData(StandIn.Address, raw));
            // The delete sends an empty body; after it, reading the path must raise the not-found
            // exception.
            manager.SetRawData(StandIn.Address, raw, string.Empty, XmlRestOperationType.HttpDelete);
            Assert.Throws<EapResourceNotFoundException>(() => manager.GetRawData(StandIn.Address, raw));
        }

        [Fact]
        public void WritesWithSetTicketsWithAndWithoutHint()
        {
            string path = NewResource();
            var manager = new XmlRestManager();
            var location = Setting(path, "//dd:Location", "Room 9");
            location.SetTicketId = "Settings.SetTicket.Location";
            var protocols = Setting(path, "//dd:Protocol", "ipp|raw|lpd");
            protocols.SetTicketId = "Settings.SetTicket";
            // Only the protocols setting carries a config item id, which covers the case with a
            // hint beside the location setting without one.
            protocols.ConfigItemId = "Protocol";
            manager.SetSettingValue(StandIn.Address, location);
            manager.SetSettingValue(StandIn.Address, protocols);
            // The asserts come after WriteBackCache, the step the test relies on to send both
            // cached values.
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal("Room 9", Stored(path, "Location"));
            Assert.Equal("ipp|raw|lpd", Stored(path, "Protocol"));
        }

        [Fact]
        public void WritesTheEditedDocumentWithoutATicket()
        {
            string path = NewResource();
            var contact = Setting(path, "//dd:Contact", "help@example.com");
            // With no set ticket, the whole edited document is PUT; the Location check shows
            // untouched elements survive.
            contact.SetOperation = XmlRestOperationType.HttpPut;
            var manager = new XmlRestManager();
            manager.SetSettingValue(StandIn.Address, contact);
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal("help@example.com", Stored(path, "Contact"));
            Assert.Equal("Lab", Stored(path, "Location"));
        }

        [Fact]
        public void ValueTheDeviceKeepsDifferentFailsVerification()
        {
            string path = NewResource();
            var name = Setting(path, "//dd:HostName", "a-name-longer-than-fifteen");
            name.SetTicketId = "Settings.SetTicket.HostName";
            var manager = new XmlRestManager();
            manager.SetSettingValue(StandIn.Address, name);
            // The 26-character name is kept as its first 15 characters, "a-name-longer-t", so
            // verifying after the write fails. The truncated value still stays stored.
            Assert.Throws<XmlRestSettingVerifyException>(() => manager.WriteBackCache(StandIn.Address));
            Assert.Equal("a-name-longer-t", Stored(path, "HostName"));
        }

        [Fact]
        public void WrongPasswordIsUnauthorized()
        {
            Assert.Throws<EapUnauthorizedAccessException>(() => new XmlRestManager().GetSettingValue(StandIn.Address, Setting(NewResource(), "//dd:Location", password: "wrong")));
        }

        [Fact]
        public void SmartDeviceReachesTheResourcesThroughTheProxy()
        {
            // The host address routes through the local USB port and device id, not the network
            // address.
            var usb = new DeviceAddress { HostAddress = $"localhost:{StandIn.Device.Settings.UsbPort}/usb/{StandIn.Device.Settings.UsbDeviceId}" };
            Assert.Equal("Lab", new XmlRestManager().GetSettingValue(usb, Setting(NewResource(), "//dd:Location")));
        }

        public class Tray
        {
            public int Id { get; set; }

            public string MediaSize { get; set; }
        }

        [Fact]
        public void SerializedObjectReadsBack()
        {
            string xml = new Tray { Id = 2, MediaSize = "Letter" }.XmlSerialize();
            Tray tray = xml.XmlDeserialize<Tray>();
            Assert.Equal(2, tray.Id);
            Assert.Equal("Letter", tray.MediaSize);
            // A root element that does not match Tray is expected to give null, not an exception.
            Assert.Null("<Other/>".XmlDeserialize<Tray>());
        }
    }
}
