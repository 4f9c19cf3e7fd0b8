/*
 * SNMP value kinds, numbered 0 to 16, including two not-found markers and a proprietary octet
 * string, with Gauge32 last.
 */
namespace GalneVex
{
    public enum SnmpOidType
    {
        Null = 0,
        Integer = 1,
        UnsignedInteger = 2,
        OctetString = 3,
        HexString = 4,
        IntegerString = 5,
        RealNumberString = 6,
        ObjectIdentifier = 7,
        IPAddress = 8,
        Counter32 = 9,
        Counter64 = 10,
        TimeTicks = 11,
        NSAP = 12,
        NoSuchObjectException = 13,
        NoSuchInstanceException = 14,
        HPProprietaryOctetString = 15,
        Gauge32 = 16,
    }
}
