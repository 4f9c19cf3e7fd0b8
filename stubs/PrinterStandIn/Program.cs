// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: its command line.
using System;
using System.Linq;
using System.Threading;

namespace PrinterStandIn
{
    public static class Program
    {
        /// <summary>
        /// PrinterStandIn.exe [Name=value ...] starts the device with those settings and runs
        /// until it is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            var device = new Device(DeviceSettings.Parse(args));
            device.Start();
            Console.WriteLine("Stand-in printer on {0}: SNMP udp/{1}, web http/{2} and https/{3}, USB proxy http/{4}. Ctrl+C stops it.",
                device.Settings.Address, device.Settings.SnmpPort, device.Settings.HttpPort, device.Settings.HttpsPort, device.Settings.UsbPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
