// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: its XML resources (with get and set tickets), the DSMP record and the probe
// responder.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PrinterStandIn
{
    public partial class Device
    {
        public const string DsmpPath = "/hp/device/this.wjadsdsmp";
        private static readonly XNamespace Ticket = "urn:galnevex:ticket";
        private UdpClient probeSocket;

        /// <summary>The stored resources by path, as text: XML documents or JSON bodies.</summary>
        public ConcurrentDictionary<string, string> Resources { get; } = new ConcurrentDictionary<string, string>(StringComparer.Ordinal)
        {
            ["/dev/network.xml"] = @"<net:Network xmlns:net=""urn:galnevex:network"" xmlns:dd=""urn:galnevex:dictionary"">
  <dd:HostName>standin</dd:HostName><dd:Location>Lab</dd:Location><dd:Contact>admin@example.com</dd:Contact>
  <net:Protocols><dd:Protocol>ipp</dd:Protocol><dd:Protocol>lpd</dd:Protocol></net:Protocols>
  <net:Trays><net:Tray><dd:Id>1</dd:Id><dd:MediaSize>A4</dd:MediaSize></net:Tray><net:Tray><dd:Id>2</dd:Id><dd:MediaSize>Letter</dd:MediaSize></net:Tray></net:Trays>
</net:Network>"
        };

        /// <summary>The DSMP record; its DeviceInfo cannot be changed.</summary>
        public XElement MfpRecord { get; set; } = XElement.Parse(@"<MfpRecord>
  <DeviceInfo SerialNumber=""SN0001"" Model=""Stand-in"" />
  <NetworkSettings HostName=""standin"" IdleTimeout=""90"" />
  <Contact>admin@example.com</Contact>
  <AuthenticationSettings><DeviceKrb5Info><DomainList PartialList=""false"">
    <Domain Name=""EXAMPLE.COM""><Krb5AccessInfo ServerName=""kdc.example.com"" Port=""88"" AlternateDomain="""" /></Domain>
  </DomainList></DeviceKrb5Info></AuthenticationSettings>
</MfpRecord>");

        private HttpResponse HandleXml(HttpRequest request)
        {
            if (!Authorized(request)) return Challenge();
            if (request.Path == DsmpPath) return HandleDsmp(request);
            string stored;
            switch (request.Method)
            {
                case "GET":
                    return Resources.TryGetValue(request.Path, out stored)
                        ? HttpResponse.Text(stored, stored.TrimStart().StartsWith("<") ? "text/xml; charset=utf-8" : "application/json")
                        : HttpResponse.Text("Not found", "text/plain", 404);
                case "DELETE":
                    return Resources.TryRemove(request.Path, out stored) ? HttpResponse.Text(string.Empty, "text/plain") : HttpResponse.Text("Not found", "text/plain", 404);
                case "PUT":
                case "POST":
                    XElement body = request.Text.TrimStart().StartsWith("<") ? XElement.Parse(request.Text) : null;
                    if (body?.Name == Ticket + "GetTicket") goto case "GET";
                    if (body?.Name == Ticket + "SetTicket")
                    {
                        if (!Resources.TryGetValue(request.Path, out stored)) return HttpResponse.Text("Not found", "text/plain", 404);
                        body = Apply(XElement.Parse(stored), body);
                    }
                    Resources[request.Path] = body == null ? request.Text : Normalize(body).ToString();
                    return HttpResponse.Text(Resources[request.Path], body == null ? "application/json" : "text/xml; charset=utf-8");
                default:
                    return HttpResponse.Text("Method not allowed", "text/plain", 405);
            }
        }

        /// <summary>
        /// Applies a set ticket: each tk:Value replaces the elements of its tk:Name (several values
        /// of one name make a list) within the element the tk:Selector picks, or the whole document.
        /// </summary>
        private static XElement Apply(XElement document, XElement ticket)
        {
            XElement selector = ticket.Element(Ticket + "Selector");
            XElement scope = selector == null ? document : document.Descendants()
                .FirstOrDefault(e => e.Elements().Any(c => c.Name.LocalName == (string)selector.Attribute(Ticket + "Name") && c.Value == selector.Value)) ?? document;
            foreach (var values in ticket.Elements(Ticket + "Value").GroupBy(v => (string)v.Attribute(Ticket + "Name")))
            {
                var targets = scope.Descendants().Where(e => e.Name.LocalName == values.Key).ToList();
                if (targets.Count == 0) continue;
                targets[0].AddBeforeSelf(values.Select(v => new XElement(targets[0].Name, v.Value)));
                targets.ForEach(t => t.Remove());
            }
            return document;
        }

        /// <summary>The device keeps at most 15 characters of a host name.</summary>
        private static XElement Normalize(XElement document)
        {
            foreach (XElement name in document.Descendants().Where(e => e.Name.LocalName == "HostName" && !e.HasElements))
            {
                name.Value = new string(name.Value.Take(15).ToArray());
            }
            return document;
        }

        /// <summary>DSMP: MfpCommands posted in the xml_request part of a multipart body.</summary>
        private HttpResponse HandleDsmp(HttpRequest request)
        {
            string body = request.Text;
            int start = body.IndexOf("<MfpCommands", StringComparison.Ordinal), end = body.IndexOf("</MfpCommands>", StringComparison.Ordinal);
            if (start < 0 || end < 0) return HttpResponse.Text("No MfpCommands", "text/plain", 400);
            XElement command = XElement.Parse(body.Substring(start, end - start + 14)).Elements().First();
            switch (command.Name.LocalName)
            {
                case "GetMfpRecordFromDevice":
                    return HttpResponse.Text(MfpRecord.ToString(), "text/xml");
                case "GetMfpServerIpAddress":
                    return HttpResponse.Text(new XElement("Response", new XAttribute("ServerIpAddress", Settings.DsmpServerIpAddress)).ToString(), "text/xml");
                case "SetMfpRecordInDevice":
                    XElement record = command.Descendants("MfpRecord").FirstOrDefault();
                    string code = "MFP_ACCESS_SUCCESSFUL";
                    if (record == null) code = "MFP_ACCESS_INVALID_REQUEST";
                    else if (!XNode.DeepEquals(record.Element("DeviceInfo"), MfpRecord.Element("DeviceInfo"))) code = "MFP_ACCESS_READ_ONLY";
                    else MfpRecord = record;
                    return HttpResponse.Text(new XElement("Response", new XAttribute("MfpAccessReturnCode", code)).ToString(), "text/xml");
                default:
                    return HttpResponse.Text("Unknown command", "text/plain", 400);
            }
        }

        /// <summary>Answers each probe datagram at once with one XML datagram.</summary>
        private void StartProbeResponder()
        {
            probeSocket = new UdpClient(new IPEndPoint(Settings.Address, Settings.ProbePort));
            byte[] match = Encoding.UTF8.GetBytes("<d:ProbeMatch xmlns:d=\"urn:galnevex:discovery\"><d:Types>Printer</d:Types>"
                + $"<d:XAddrs>http://{Settings.Address}:{Settings.HttpPort}/dev/network.xml</d:XAddrs><d:Name>standin</d:Name></d:ProbeMatch>");
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    try
                    {
                        probeSocket.Receive(ref sender);
                        probeSocket.Send(match, match.Length, sender);
                    }
                    catch (Exception) when (probeSocket.Client == null)
                    {
                        return;
                    }
                    catch (SocketException)
                    {
                    }
                }
            }) { IsBackground = true, Name = "Probe responder" }.Start();
        }
    }
}
