/*
 * Builds an SNMPv2c manager from the community and local endpoint through Factory and stores it in
 * the inherited Manager.
 */
using System.Net;

using NetToolWorks.Snmp;


namespace GalneVex
{
    public class SnmpNtwV2CManager : SnmpNtwManagerBase
    {
        public SnmpNtwV2CManager(string community, IPEndPoint localEndPoint)
        {
            Manager = Factory.GetVersion2CManager(community, localEndPoint);
        }
    }
}
