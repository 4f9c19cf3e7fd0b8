/*
 * Distinguishes read from write access, numbered zero and one.
 */
namespace GalneVex
{
    public enum SnmpManagerOperationType
    {
        Read = 0,
        Write = 1,
    }
}
