// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: its settings, each of which a "Name=value" argument can change.
using System;
using System.Collections.Generic;
using System.Net;
using NetToolWorks.Snmp;

namespace PrinterStandIn
{
    public class DeviceSettings
    {
        public IPAddress Address = IPAddress.Loopback;
        public int SnmpPort = 161;
        public int HttpPort = 80;
        public int HttpsPort = 443;
        public int UsbPort = 7627;
        public int ProbePort = 3702;
        public string ReadCommunity = "public";
        public string WriteCommunity = "private";
        public string EngineId = "80000000047374616E64696E";
        public string ContextName = "Jetdirect";
        public string UsbDeviceId = "ABCDEF0123456789";
        public string AdminUser = "admin";
        public string AdminPassword = "secret";
        public string SignInAccount = "AdminItem";
        public string DsmpServerIpAddress = "0.0.0.0";

        public List<SnmpUser> Users = new List<SnmpUser>
        {
            new SnmpUser("md5des", "md5authpass", "despriv123", SnmpAuthenticationAlgorithm.MD5, SnmpPrivacyAlgorithm.Des),
            new SnmpUser("shaaes", "shaauthpass", "aespriv123", SnmpAuthenticationAlgorithm.SHA, SnmpPrivacyAlgorithm.Aes)
        };

        /// <summary>Applies "Name=value" arguments to the fields of the same name.</summary>
        public static DeviceSettings Parse(IEnumerable<string> arguments)
        {
            var settings = new DeviceSettings();
            foreach (string argument in arguments)
            {
                string[] pair = argument.Split(new[] { '=' }, 2);
                var field = typeof(DeviceSettings).GetField(pair.Length == 2 ? pair[0] : string.Empty)
                    ?? throw new ArgumentException("Unknown setting " + argument);
                field.SetValue(settings, field.FieldType == typeof(IPAddress) ? IPAddress.Parse(pair[1]) : Convert.ChangeType(pair[1], field.FieldType));
            }
            return settings;
        }
    }
}
