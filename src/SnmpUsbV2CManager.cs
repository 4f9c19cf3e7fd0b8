/*
 * Speaks SNMPv2c over the base class's HTTP transport. Each PDU goes out inside a version 2c
 * message with the stored community name, and HTTP 403 becomes SnmpReadAuthenticationException.
 */
using System;
using System.Net.Sockets;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace GalneVex
{
    public class SnmpUsbV2CManager : SnmpUsbManagerBase, IEapSnmpProtocolManager
    {
        private string CommunityName { get; }

        public SnmpUsbV2CManager(string community)
        {
            this.CommunityName = community;
        }

        protected override SnmpVariableCollection GetSnmpVariableCollection(DeviceAddress device, CommonPduBase pdu, int timeout)
        {
            SnmpVariableCollection response = null;

            var request = new SnmpVersion2C()
            {
                Community = CommunityName,
                PDU = pdu
            };

            byte[] snmpResponse = ExecuteSnmpRequest(
                device,
                request.Encode(),
                timeout
            );

            // When the transport returns no bytes, null is passed back to the caller.
            if (snmpResponse != null)
            {
                // The reply is decoded into the same message object, so request.PDU below holds
                // the response and not the PDU that was sent.
                request.Decode(snmpResponse);
                ValidatePdu(request.PDU);
                response = request.PDU.Variables;
            }

            return response;
        }

        protected override void ThrowAuthenticationFailureException(Exception e)
        {
            throw new SnmpReadAuthenticationException(e.Message, e);
        }
    }
}
