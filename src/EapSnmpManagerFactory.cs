namespace GalneVex
{
    using System;

    using NetToolWorks.Snmp;
    using NetToolWorks.Snmp.Management;

    using System.IO;
    using System.Net;

    /// <summary>
    /// The EAP SNMP Manager Factory (Singleton)
    /// </summary>
    public class EapSnmpManagerFactory
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static readonly EapSnmpManagerFactory Instance = new EapSnmpManagerFactory();

        /// <summary>
        /// Constructor that subscribes to ManagerFactory errors
        /// </summary>
        private EapSnmpManagerFactory()
        {
            // These are static events, so the single instance subscribes once for the life of the
            // process; the handlers log only and do not stop the failing request.
            ManagerFactory.Error += ManagerFactoryError;
            ManagerFactory.DecodeError += ManagerFactoryDecodeError;
        }

        /// <summary>
        /// Gets an SNMP V1 Manager
        /// </summary>
        /// <param name="device">the device to manage</param>
        /// <param name="community">the community</param>
        /// <param name="localEndPoint">the local endpoint to query with</param>
        /// <returns>an IEapSnmpProtocolManager</returns>
        public IEapSnmpProtocolManager GetVersion1Manager(DeviceAddress device, string community, IPEndPoint localEndPoint)
        {
            // Smart device addresses get a USB manager, which takes no local endpoint; all other
            // addresses get a network manager bound to localEndPoint.
            if (DeviceAddress.IsSmartDevice(device.HostAddress))
            {
                return new SnmpUsbV1Manager(community);
            }

            return new SnmpNtwV1Manager(community, localEndPoint);
        }

        /// <summary>
        /// Gets an SNMP V2C Manager
        /// </summary>
        /// <param name="device">the device to manage</param>
        /// <param name="community">the community</param>
        /// <param name="localEndPoint">the local endpoint to query with</param>
        /// <returns>an IEapSnmpProtocolManager</returns>
        public IEapSnmpProtocolManager GetVersion2CManager(DeviceAddress device, string community, IPEndPoint localEndPoint)
        {
            if (DeviceAddress.IsSmartDevice(device.HostAddress))
            {
                return new SnmpUsbV2CManager(community);
            }

            return new SnmpNtwV2CManager(community, localEndPoint);
        }

        /// <summary>
        /// Gets an SNMP V3 Manager
        /// </summary>
        /// <param name="device">the device to manage</param>
        /// <param name="username">the SNMP account's user name</param>
        /// <param name="authenticationPassword">the authentication password</param>
        /// <param name="authenticationAlgorithm">the authentication algorithm MD5 or SHA</param>
        /// <param name="privacyPassword">the privacy password</param>
        /// <param name="privacyAlgorithm">the privacy algorithm DES, AES128, AES192, AES256</param>
        /// <param name="context">the SNMP context</param>
        /// <param name="localEndPoint">the local endpoint to query with</param>
        /// <returns>an IEapSnmpProtocolManager</returns>
        public IEapSnmpProtocolManager GetVersion3Manager(
            DeviceAddress device,
            string username,
            string authenticationPassword,
            SnmpAuthenticationAlgorithm authenticationAlgorithm,
            string privacyPassword,
            SnmpPrivacyAlgorithm privacyAlgorithm,
            SnmpContextInformation context,
            IPEndPoint localEndPoint)
        {
            if (DeviceAddress.IsSmartDevice(device.HostAddress))
            {
                // The USB v3 manager receives the same credentials and context but no local
                // endpoint.
                return new SnmpUsbV3Manager(username, authenticationPassword, authenticationAlgorithm, privacyPassword, privacyAlgorithm, context);
            }

            return new SnmpNtwV3Manager(username, authenticationPassword, authenticationAlgorithm, privacyPassword, privacyAlgorithm, context, localEndPoint);
        }

        /// <summary>
        /// Logs manager factory iop errors
        /// </summary>
        /// <param name="sender">object calling</param>
        /// <param name="e">the error parameters</param>
        public static void ManagerFactoryError(object sender, ErrorEventArgs e)
        {
            // Read before logging; the message line below dereferences it, so a null exception
            // would throw inside the event handler.
            Exception exception = e.GetException();

            // The format call is given no arguments, so the text is logged as written.
            EapLog.GalneVexLog.ErrorFormat("Snmp.ManagerFactoryError: encountered IO exception");
            EapLog.GalneVexLog.Error(exception.Message);
        }

        /// <summary>
        /// Logs manager factory decode errors
        /// </summary>
        /// <param name="sender">object calling</param>
        /// <param name="e">the error parameters</param>
        public static void ManagerFactoryDecodeError(object sender, DecodeErrorEventArgs e)
        {
            Exception exception = e.GetException();

            EapLog.GalneVexLog.ErrorFormat("Snmp.ManagerFactoryDecodeError: encountered decode exception");
            // Logs the exception object itself, so the stack trace is kept, unlike the IO handler,
            // which logs only the message.
            EapLog.GalneVexLog.Error(exception);
        }
    }
}
