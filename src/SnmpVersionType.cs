/*
 * SNMP protocol versions 1, 2c and 3, numbered zero to two.
 */
namespace GalneVex
{
    public enum SnmpVersionType
    {
        SnmpVersion1 = 0,
        SnmpVersion2C = 1,
        SnmpVersion3 = 2,
    }
}
