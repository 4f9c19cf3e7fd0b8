/*
 * Speaks SNMPv1 over the base class's HTTP transport. Each PDU is wrapped in a version 1 message
 * carrying the stored community name, and HTTP 403 becomes SnmpReadAuthenticationException.
 */
using System;
using System.Net.Sockets;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace GalneVex
{
    public class SnmpUsbV1Manager : SnmpUsbManagerBase, IEapSnmpProtocolManager
    {
        private string CommunityName { get; }

        public SnmpUsbV1Manager(string community)
        {
            this.CommunityName = community;
        }

        protected override SnmpVariableCollection GetSnmpVariableCollection(DeviceAddress device, CommonPduBase pdu, int timeout)
        {
            SnmpVariableCollection response = null;

            var request = new SnmpVersion1()
            {
                Community = CommunityName,
                PDU = pdu
            };

            byte[] snmpResponse = ExecuteSnmpRequest(
                device,
                request.Encode(),
                timeout
            );

            // If no reply bytes come back, the result stays null.
            if (snmpResponse != null)
            {
                // Decoding refills the same message object from the reply, so the PDU that is
                // validated and returned below is the agent's response.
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
