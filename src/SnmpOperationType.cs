/*
 * Full SNMP operation set; unlike SnmpGetOperationType it includes Set, which moves Walk to 3.
 */
namespace GalneVex
{
    public enum SnmpOperationType
    {
        SnmpGet = 0,
        SnmpGetNext = 1,
        SnmpSet = 2,
        SnmpWalk = 3,
    }
}
