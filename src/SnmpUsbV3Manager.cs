/*
 * Speaks SNMPv3 over the base class's HTTP transport. Before a host's first request it discovers
 * the agent's authoritative engine information with an unauthenticated Get and caches it by host
 * address, and later requests reuse that entry until RemoveEngineInfo drops it. Each request is
 * then encoded and decoded with the user's authentication and privacy passwords. A Report PDU in
 * the reply is raised as SnmpManagementException, and HTTP 403 becomes
 * EapInvalidSnmpV3CredentialsException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace GalneVex
{
    public class SnmpUsbV3Manager : SnmpUsbManagerBase, IEapSnmpProtocolManager
    {
        private SnmpUser SnmpUser { get; }
        /// <summary>
        /// The cache is keyed by host address and also serves as the lock for every cache read and
        /// write. Discovery runs while this lock is held, so a concurrent request to any host waits
        /// until it finishes.
        /// </summary>
        private readonly Dictionary<string, EapSnmpEngineInfo> engineInfoCache = new Dictionary<string, EapSnmpEngineInfo>();
        private readonly string snmpV3Context = "Jetdirect";


        public SnmpUsbV3Manager(string username, string authenticationPassword, SnmpAuthenticationAlgorithm authenticationAlgorithm, string privacyPassword, SnmpPrivacyAlgorithm privacyAlgorithm, SnmpContextInformation context)
        {
            SnmpUser = new SnmpUser(username, authenticationPassword, privacyPassword, authenticationAlgorithm, privacyAlgorithm);

            // Only the context name is taken from the argument, while the context engine ID is set
            // on each request from the discovered engine.
            if (context.Name != null)
                snmpV3Context = context.Name;
        }

        /// <summary>
        /// Drops the cached engine info so the next request discovers it again.
        /// </summary>
        public void RemoveEngineInfo(DeviceAddress device)
        {
            lock (engineInfoCache)
            {
                if (engineInfoCache.ContainsKey(device.HostAddress))
                {
                    engineInfoCache.Remove(device.HostAddress);
                }
            }
            EapLog.GalneVexLog.DebugFormat("  {0}.RemoveEngineInfo({1}) - {2} engine info entries left in cache after remove", this, device.HostAddress, engineInfoCache.Count);
        }

        private SnmpAuthoritiveEngineInformation GetAuthoritativeEngineInformation(DeviceAddress device, int timeout)
        {
            lock (engineInfoCache)
            {
                // Add the IP to the cache if not there
                if (!engineInfoCache.ContainsKey(device.HostAddress))
                {
                    // First Get to obtain AuthoritativeEngineInformation
                    GetPdu getRequestPDU = new GetPdu { RequestID = this.RequestID };

                    SnmpVersion3 getRequest = new SnmpVersion3
                    {
                        PDU = getRequestPDU
                    };
                    getRequest.Header.MessageFlags = SnmpMessageFlags.Reportable;

                    byte[] snmpErrorResult = ExecuteSnmpRequest(
                        device,
                        getRequest.Encode(),
                        timeout
                    );
                    // If sending or decoding throws, nothing is cached and the next request tries
                    // discovery again.
                    getRequest.Decode(snmpErrorResult);

                    engineInfoCache.Add(device.HostAddress, new EapSnmpEngineInfo(getRequest.Header.AuthoritiveEngineInformation));
                }

                return engineInfoCache[device.HostAddress].EngineInfo;
            }
        }

        protected override SnmpVariableCollection GetSnmpVariableCollection(DeviceAddress device, CommonPduBase pdu, int timeout)
        {
            SnmpVariableCollection response = null;

            var request = new SnmpVersion3();

            // Discovery has to come first, because SNMPv3 authentication and privacy are bound to
            // the agent's engine ID carried in this header.
            request.Header.AuthoritiveEngineInformation = GetAuthoritativeEngineInformation(device, timeout);

            request.Header.Context = new SnmpContextInformation { Name = this.snmpV3Context, EngineID = request.Header.AuthoritiveEngineInformation.EngineID };
            request.Header.Username = SnmpUser.Username;
            request.Header.AuthenticationAlgorithm = SnmpUser.AuthenticationAlgorithm;
            request.Header.PrivacyAlgorithm = SnmpUser.PrivacyAlgorithm;
            // Every request asks for both authentication and privacy and lets the agent send a
            // report back.
            request.Header.MessageFlags = SnmpMessageFlags.Reportable | SnmpMessageFlags.Authenticated | SnmpMessageFlags.Private;
            request.Header.MessageID = pdu.RequestID;
            request.PDU = pdu;


            byte[] snmpResponse = ExecuteSnmpRequest(
                device,
                request.Encode(SnmpUser.AuthenticationPassword, SnmpUser.PrivacyPassword),
                timeout
            );

            if (snmpResponse != null)
            {
                request.Decode(snmpResponse, SnmpUser.AuthenticationPassword, SnmpUser.PrivacyPassword);
                ValidatePdu(request.PDU);

                // A Report PDU means the agent refused the request. Its variables are appended to
                // the prefix as comma-led OID=value pairs, so two variables give a message like
                // Report message received: , A=1, B=2.
                if (request.PDU.Type == PduType.Report)
                {
                    throw new SnmpManagementException(request.PDU.Variables.Cast<SnmpVariable>().Aggregate("Report message received: ", (current, variable) => string.Format("{0}, {1}={2}", current, variable.ObjectIdentifier, variable)), request);
                }

                response = request.PDU.Variables;
            }

            return response;
        }

        protected override void ThrowAuthenticationFailureException(Exception e)
        {
            throw new EapInvalidSnmpV3CredentialsException(e.Message, e);
        }
    }
}
