/*
 * Read-style SNMP operations: get, get-next and walk, numbered zero to two.
 */
namespace GalneVex
{
    public enum SnmpGetOperationType
    {
        SnmpGet = 0,
        SnmpGetNext = 1,
        SnmpWalk = 2,
    }
}
