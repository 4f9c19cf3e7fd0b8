/*
 * Holds a device host address, rewriting the raw USB form usb.host.port.id into
 * localhost:port/usb/id whenever HostAddress is set. It also classifies addresses, with regexes as
 * smart-device addresses or through Uri.CheckHostName as IPv4 or IPv6 hosts.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System;

namespace GalneVex
{
    public class DeviceAddress
    {
        /// <summary>
        /// The port is one to five digits with no range check, so 99999 passes.
        /// </summary>
        const string PortPattern = "[0-9]{1,5}";
        /// <summary>
        /// The device id is exactly sixteen ASCII letters or digits.
        /// </summary>
        const string DeviceIdPattern = "[a-zA-Z0-9]{16}";
        const string PcHostPattern = @"([a-zA-Z0-9]|[a-zA-Z0-9]{1}[a-zA-Z0-9_-]*[a-zA-Z0-9]{1})"; // Computer caption has additional constraints - must begin and end with alpha numeric
        const string UsbUrlPart = "/usb/";

        public string HostAddress
        {
            get { return hostAddress; }
            // Normalises on assignment, so a valid raw address is never returned in its raw form;
            // any other string is stored unchanged.
            set { hostAddress = ConvertAddressToSmartDeviceAddress(value); }
        }

        private string hostAddress;

        static public bool IsSmartDevice(string address)
        {
            // note: converted address takes form of localhost:port/usb/deviceId
            return !String.IsNullOrEmpty(address) && (IsConvertedSmartDeviceAddress(address) || IsRawSmartDeviceAddress(address));
        }

        public System.Net.Sockets.AddressFamily AddressFamily
        {
            get
            {
                System.Net.Sockets.AddressFamily fam = System.Net.Sockets.AddressFamily.Unknown;
                // A DNS name or either smart-device form is neither IPv4 nor IPv6 here, so the
                // result stays Unknown.
                var uriHostNameType = Uri.CheckHostName(this.HostAddress);
                if (uriHostNameType == UriHostNameType.IPv4)
                {
                    fam = System.Net.Sockets.AddressFamily.InterNetwork;
                }
                else if (uriHostNameType == UriHostNameType.IPv6)
                {
                    fam = System.Net.Sockets.AddressFamily.InterNetworkV6;
                }
                return fam;
            }
        }

        public override string ToString()
        {
            return "[" + HostAddress + "]";
        }

        // Smart Device Addresses come in two forms :
        //  localhost:6628/usb/deviceId ( converted )
        //  usb.computerName.port.deviceId ( raw )
        public static string ConvertAddressToSmartDeviceAddress(string address)
        {
            if (IsRawSmartDeviceAddress(address))
            {
                // The host part cannot contain dots, so a matching address splits into exactly
                // four parts. For example, usb.PC-1.6628.ABCDEFGH12345678 gives port 6628 and id
                // ABCDEFGH12345678, producing localhost:6628/usb/ABCDEFGH12345678.
                var splitAddress = address.Split('.');

                return "localhost:" + splitAddress[2] + UsbUrlPart + splitAddress[3];
            }
            return address;
        }

        static bool IsConvertedSmartDeviceAddress(string address)
        {
            // Unlike the raw check, this pattern has no anchors, so it matches when the converted
            // form appears anywhere in the string. It has no null guard of its own; IsSmartDevice
            // checks for null or empty first.
            return Regex.IsMatch(address, "localhost:" + PortPattern + UsbUrlPart + DeviceIdPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        static bool IsRawSmartDeviceAddress(string address)
        {
            return !String.IsNullOrEmpty(address) &&
                Regex.IsMatch(address, "^usb" + @"\." + PcHostPattern + @"\." + PortPattern + @"\." + DeviceIdPattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
