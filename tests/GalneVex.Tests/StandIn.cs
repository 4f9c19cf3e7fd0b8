using System;
using System.IO;
using System.Net;
using GalneVex;
using PrinterStandIn;

namespace GalneVex.Tests
{
    /// <summary>The one stand-in printer of the test run, started in this process on first use.</summary>
    public static class StandIn
    {
        private static readonly Lazy<Device> device = new Lazy<Device>(() =>
        {
            var started = new Device(new DeviceSettings());
            started.Start();
            return started;
        });

        public static Device Device => device.Value;

        public static DeviceAddress Address => new DeviceAddress { HostAddress = Device.Settings.Address.ToString() };

        public static NetLibDeviceCredentials Credentials => new NetLibDeviceCredentials { SnmpReadWriteCommunityName = Device.Settings.WriteCommunity };

        /// <summary>A free port on the loopback address.</summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
