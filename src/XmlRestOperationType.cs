/*
 * HTTP verbs numbered 0 to 5, plus a special WS transfer put at 6.
 */
namespace GalneVex
{
    public enum XmlRestOperationType
    {
        HttpHead = 0,
        HttpGet = 1,
        HttpPost = 2,
        HttpPut = 3,
        HttpDelete = 4,
        HttpOptions = 5,
        SpecialWsTransferPut = 6,
    }
}
