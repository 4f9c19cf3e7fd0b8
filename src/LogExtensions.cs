/*
 * Adds a Debug overload that forwards the format and arguments to DebugFormat.
 */
namespace GalneVex
{
    public static class LogExtensions
    {
        public static void Debug(this log4net.ILog log, string format, params object[] parameters)
        {
            log.DebugFormat(format, parameters);
        }
    }
}
