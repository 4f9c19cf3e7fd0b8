// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: the device, which starts its services and routes its web requests.
using System;
using System.Collections.Generic;
using System.Net;

namespace PrinterStandIn
{
    public partial class Device
    {
        private readonly List<HttpServer> servers = new List<HttpServer>();

        public Device(DeviceSettings settings)
        {
            Settings = settings;
            Agent = new SnmpAgent(settings);
        }

        public DeviceSettings Settings { get; }

        public SnmpAgent Agent { get; }

        public void Start()
        {
            Agent.Start();
            StartProbeResponder();
            servers.Add(new HttpServer(new IPEndPoint(Settings.Address, Settings.UsbPort), null, Handle));
            servers.Add(new HttpServer(new IPEndPoint(Settings.Address, Settings.HttpPort), null, Handle));
            servers.Add(new HttpServer(new IPEndPoint(Settings.Address, Settings.HttpsPort), Certificates.Create("localhost"), Handle));
            servers.ForEach(s => s.Start());
        }

        public void Stop()
        {
            Agent.Stop();
            probeSocket?.Close();
            servers.ForEach(s => s.Stop());
        }

        private HttpResponse Handle(HttpRequest request)
        {
            if (request.Path.StartsWith("/usb/"))
            {
                return HandleUsb(request);
            }

            return request.Path.StartsWith("/dev/") || request.Path == DsmpPath ? HandleXml(request) : HandlePage(request);
        }

        /// <summary>The computer a USB printer hangs on: /usb/&lt;device id&gt;/snmp carries SNMP messages, /usb/&lt;device id&gt;/http?resourcePath= web requests.</summary>
        private HttpResponse HandleUsb(HttpRequest request)
        {
            string[] parts = request.Path.Split('/');
            if (parts.Length < 4 || parts[2] != Settings.UsbDeviceId) return HttpResponse.Text("No such device", "text/plain", 404);
            if (parts[3] == "snmp" && request.Method == "POST")
            {
                byte[] reply = Agent.Process(request.Body);
                return reply == null ? HttpResponse.Text("Refused", "text/plain", 403) : new HttpResponse { Body = reply, ContentType = "application/octet-stream" };
            }
            if (parts[3] == "http" && request.Query["resourcePath"] != null)
            {
                request.Path = "/" + request.Query["resourcePath"].TrimStart('/');
                return Handle(request);
            }
            return HttpResponse.Text("Not found", "text/plain", 404);
        }
    }
}
