/*
 * Builds an SNMPv1 manager from the community and local endpoint through Factory and stores it in
 * the inherited Manager.
 */
using System.Net;
using NetToolWorks.Snmp;


namespace GalneVex
{
    public class SnmpNtwV1Manager : SnmpNtwManagerBase
    {

        public SnmpNtwV1Manager(string community, IPEndPoint localEndPoint)
        {
            Manager = Factory.GetVersion1Manager(community, localEndPoint);
        }

    }
}
