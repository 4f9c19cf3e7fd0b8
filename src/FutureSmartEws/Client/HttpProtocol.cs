/*
 * Names the two web schemes, with https numbered zero.
 */
namespace FutureSmartEws.Client
{
    public enum HttpProtocol
    {
        https = 0,
        http = 1,
    }
}
