using System;
using GalneVex;

namespace GalneVex.Example
{
    /// <summary>
    /// Reads a printer's description, writes its location and reads that back, over SNMP v2c.
    /// Usage: Example.exe HOST [LOCATION] [WRITE-COMMUNITY]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Example.exe HOST [LOCATION] [WRITE-COMMUNITY]");
                return 2;
            }

            var device = new DeviceAddress { HostAddress = args[0] };
            var credentials = new NetLibDeviceCredentials { SnmpReadWriteCommunityName = args.Length > 2 ? args[2] : "private" };
            var manager = new SnmpManager();

            var description = new SnmpSetting("1.3.6.1.2.1.1.1.0", SnmpVersionType.SnmpVersion2C, SnmpOidType.OctetString, null) { DeviceCredentials = credentials };
            Console.WriteLine("sysDescr.0    = " + manager.GetSettingValue(device, description));

            var location = new SnmpSetting("1.3.6.1.2.1.1.6.0", SnmpVersionType.SnmpVersion2C, SnmpOidType.OctetString, args.Length > 1 ? args[1] : "Room 101") { DeviceCredentials = credentials };
            manager.SetSettingValue(device, location);
            manager.WriteBackCache(device);
            Console.WriteLine("sysLocation.0 = " + manager.GetSettingValue(device, location));
            return 0;
        }
    }
}
