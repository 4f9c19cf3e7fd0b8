/*
 * Sets up log4net once per process from an XML file and hands out a fixed set of named loggers.
 * Each logger property and LoggingDirectory first calls InitializeLogging with no directories. In
 * that case the config file is looked for beside this assembly, and logs go to a log folder there.
 * A host that wants other directories must call the public InitializeLogging before any of those
 * properties is read. Setup runs under one lock, and a failure throws so that the next call tries
 * again.
 */
using System;
using System.Diagnostics;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Core;
using System.Reflection;

namespace GalneVex
{
    public class EapLog
    {
        private static string modulePath = null;
        protected static bool loggingInitialized = false;
        /// <summary>
        /// Static fields initialize in text order, so modulePath is first set to null and then
        /// filled by this constructor call. Declaring this field above modulePath would leave
        /// modulePath null.
        /// </summary>
        private static EapLog logger = new EapLog();

        private const string eapLogConfigFileName = "EapLogConfig.xml";

        // Loggers
        private static ILog eapDeviceLibraryLog = null;
        private static ILog bindingLog = null;
        private static ILog pipelineLog = null;
        private static ILog resultsLog = null;
        private static ILog galneVexLog = null;
        private static ILog eapMPSBillingLog = null;
        private static ILog eapWsEventingLog = null;
        private static ILog mcoTranslationLog = null;

        /// <summary>
        /// Directory for log files. Once set it ends in a separator, because file names are
        /// appended to it directly.
        /// </summary>
        private static string logPath = null;

        private static object EapLogLock = new object();

        #region Constructors

        /// <summary>Constructs a new logger.</summary>
        public EapLog()
        {
            // Each new instance recomputes modulePath from the module that holds this type.
            modulePath = GetModulePath(this);
        }

        #endregion Constructors

        #region Loggers

        public static ILog EapDeviceLibraryLog
        {
            get
            {
                InitializeLogging();
                return eapDeviceLibraryLog;
            }
        }

        public static ILog BindingLog
        {
            get
            {
                InitializeLogging();
                return bindingLog;
            }
        }

        public static ILog PipelineLog
        {
            get
            {
                InitializeLogging();
                return pipelineLog;
            }
        }

        public static ILog ResultsLog
        {
            get
            {
                InitializeLogging();
                return resultsLog;
            }
        }

        public static ILog GalneVexLog
        {
            get
            {
                InitializeLogging();
                return galneVexLog;
            }
        }

        public static ILog EapMPSBillingLog
        {
            get
            {
                InitializeLogging();
                return eapMPSBillingLog;
            }
        }

        public static ILog EapWsEventingLog
        {
            get
            {
                InitializeLogging();
                return eapWsEventingLog;
            }
        }

        public static ILog McoTranslationLog
        {
            get
            {
                InitializeLogging();
                return mcoTranslationLog;
            }
        }

        #endregion Loggers

        #region Others

        public static string LoggingDirectory
        {
            get
            {
                InitializeLogging();
                return logPath;
            }
        }

        #endregion Others

        #region Initializing and Configuration

        private static void InitializeLogging()
        {
            InitializeLogging(null, null);
        }

        public static void InitializeLogging(string configDirectory, string logDirectory)
        {
            lock (EapLogLock)
            {
                if (loggingInitialized)
                {
                    return;
                }

                string eapLogConfigFilePath = null;
                // A null configDirectory means the assembly folder. Path.Combine then appends
                // EapLogConfig.xml, so folder D/ becomes D/EapLogConfig.xml.
                if (configDirectory == null)
                {
                    eapLogConfigFilePath = EapLog.modulePath;
                }
                else
                {
                    eapLogConfigFilePath = configDirectory;
                }

                eapLogConfigFilePath = Path.Combine(eapLogConfigFilePath, eapLogConfigFileName);

                if (!File.Exists(eapLogConfigFilePath))
                {
                    // Writing to the Windows event log can be refused for lack of rights. That
                    // SecurityException is swallowed so the FileNotFoundException below still
                    // reaches the caller.
                    try
                    {
                        EventLog.WriteEntry("EapLog:InitializeLogging", "Corrupted installation.  Can't find path: " + eapLogConfigFilePath, EventLogEntryType.Error);
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
                    throw new FileNotFoundException("Corrupted installation.  Can't find path: " + eapLogConfigFilePath);
                }

                try
                {
                    XmlConfigurator.Configure(new FileInfo(eapLogConfigFilePath));
                }
                catch (Exception ex)
                {
                    try
                    {
                        EventLog.WriteEntry("EapLog:InitializeLogging", "Log file configuration error. Error message: [" + ex.Message + "]", EventLogEntryType.Error);
         
                    }
                    catch (System.Security.SecurityException)
                    {
                    }
                    // Rethrows the configuration error with its stack intact and leaves
                    // loggingInitialized false.
                    throw;
                }

                // The default is a log subfolder of the assembly folder. A supplied directory gets
                // an EAP subfolder instead, so D becomes D/EAP/.
                if (logDirectory == null)
                {
                    logPath = Path.Combine(modulePath, "log" + Path.DirectorySeparatorChar);
                }
                else
                {
                    logPath = Path.Combine(logDirectory, "EAP" + Path.DirectorySeparatorChar);
                }

              

                // Only file appenders whose names start with Eap or Mco are redirected. Each
                // writes to its name minus Appender plus .log, so EapWsEventingAppender writes to
                // logPath + EapWsEventing.log. ActivateOptions makes the new File path take effect
                // on the appender.
                foreach (log4net.Appender.IAppender appender in LogManager.GetRepository().GetAppenders())
                {
                    if (appender is log4net.Appender.FileAppender)
                    {
                        if (appender.Name.StartsWith("Eap") || appender.Name.StartsWith("Mco"))
                        {
                            string name = appender.Name.Replace("Appender", "");
                            var fileAppender = (log4net.Appender.FileAppender)appender;
                            fileAppender.File = logPath + name + ".log";
                            fileAppender.ActivateOptions();
                        }
                    }
                }

                // Registers the VERBOSE level from ILogExtentions in the repository's level map;
                // this happens after the configuration file has been read.
                LogManager.GetRepository().LevelMap.Add(ILogExtentions.VerboseLevel);

                // log4net returns the same logger for a given name, so these are the loggers that
                // the XML file configures by name.
                eapDeviceLibraryLog = LogManager.GetLogger("EapDeviceLibrary");
                bindingLog = LogManager.GetLogger("Binding");
                pipelineLog = LogManager.GetLogger("Pipeline");
                resultsLog = LogManager.GetLogger("Results");
                galneVexLog = LogManager.GetLogger("GalneVex");
                eapMPSBillingLog = LogManager.GetLogger("EapMPSBilling");
                eapWsEventingLog = LogManager.GetLogger("EapWsEventing");
                mcoTranslationLog = LogManager.GetLogger("McoTranslation");

                // Set only once setup has succeeded, so a failed setup is tried again on the next call.
                loggingInitialized = true;

                
            }
        }

        #endregion Initializing and Configuration

        #region Private Helper Methods

        /// <summary>
        /// Returns the folder of the module's file, including the trailing separator:
        /// D/GalneVex.dll gives D/. The + 1 keeps the separator.
        /// </summary>
        private string GetModulePath(object caller)
        {
            Module thismod = caller.GetType().Module;
            int lastSep = thismod.FullyQualifiedName.LastIndexOf(Path.DirectorySeparatorChar);
            return thismod.FullyQualifiedName.Substring(0, lastSep + 1);
        }

        #endregion Private Helper Methods
    }
}
