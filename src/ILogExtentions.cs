/*
 * Adds a VERBOSE log level that ranks below DEBUG, plus extension methods that write log4net
 * events at that level.
 */
using System;
using System.Reflection;

namespace GalneVex
{
    public static class ILogExtentions
    {
        /// <summary>
        /// The value 10000 ranks below log4net's DEBUG (30000), so a logger set to DEBUG drops
        /// these messages.
        /// </summary>
        public static log4net.Core.Level VerboseLevel = new log4net.Core.Level(10000, "VERBOSE");

        public static void Verbose(this log4net.ILog log, String message, Exception exception)
        {
            // Passing this extension class as the boundary type lets log4net report the caller's
            // location instead of this method's.
            System.Reflection.MethodBase mi = System.Reflection.MethodBase.GetCurrentMethod();
            log.Logger.Log(mi.DeclaringType, log4net.Core.Level.Verbose, message, exception);
        }

        public static void Verbose(this log4net.ILog log, String message)
        {
            log.Verbose(message, null);
        }

        public static void VerboseFormat(this log4net.ILog log, string message, params object[] args)
        {
            var formattedMessage = string.Format(message, args);
            log.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, VerboseLevel, formattedMessage, null);
        }
    }
}
