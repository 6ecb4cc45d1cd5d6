/*
 * Static wrapper over log4net that every call in this class writes through. The static constructor
 * runs once before first use: it gets two loggers, creates a log folder under the user's
 * application data, publishes that folder as the global property DirPath, and only then configures
 * log4net. It uses a Log.config under Program Files (x86) when that file exists, and otherwise the
 * application's own configuration. WriteLog and WriteLogCritical map a LogLevelL4N value to the
 * matching call, on the first and second logger respectively. The Debug overloads mix both
 * loggers, and the exception overloads walk the whole inner-exception chain.
 */
using Evnovo.Api.Http.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;

namespace DrateVex.Core.Common
{
    /// <summary>
    /// Logger for logging.
    /// </summary>
    public static class Logger
    {
        private static readonly ILog logger;
        private static readonly ILog loggerFatal;

        /// <summary>
        /// Initializes static members of the <see cref="Logger" /> class.
        /// </summary>
        static Logger() {
            
            logger = LogManager.GetLogger(typeof(Logger));

            loggerFatal = LogManager.GetLogger("");

            System.Diagnostics.Debug.WriteLine("Initialize logger");

            var programPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) + "\\DrateVex\\Log.config";

            var dataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\DrateVex\\LogData";
            if (!Directory.Exists(dataPath)) Directory.CreateDirectory(dataPath);

            System.Diagnostics.Debug.WriteLine("Put logs in: " + dataPath);

            // Set before either Configure call, so a configuration that refers to DirPath sees the
            // folder when its appenders are built.
            log4net.GlobalContext.Properties["DirPath"] = dataPath;

            System.Diagnostics.Debug.WriteLine("Search configuration file: '" + programPath + "'");

            if (File.Exists(programPath)) {
                System.Diagnostics.Debug.WriteLine("Found");
                log4net.Config.XmlConfigurator.Configure(new FileInfo(programPath));
            } else {
                System.Diagnostics.Debug.WriteLine("Not found");
                // With no argument, log4net reads its section from the application's configuration
                // file.
                log4net.Config.XmlConfigurator.Configure();
            }
        }

        /// <summary>
        /// Write log message to log file. Log file is specified in the log.config.
        /// </summary>
        /// <param name="logLevel">Log level.</param>
        /// <param name="log">Log message.</param>
        /// <param name="exception">Exception.</param>
        public static void WriteLog(LogLevelL4N logLevel, string log, Exception exception = null) {
            // Each branch tests one level; a value matching none of the five writes nothing.
            if (logLevel.Equals(LogLevelL4N.Debug)) {
                logger.Debug(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Error)) {
                // Only the Error branch passes the exception on; every other level logs the text
                // alone.
                if(exception != null)
                    logger.Error(log, exception);
                else
                    logger.Error(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Fatal)) {
                logger.Fatal(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Info)) {
                logger.Info(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Warn)) {
                logger.Warn(log);
            }
        }

        /// <summary>
        /// Write log message to log file. Log file is specified in the log.config.
        /// </summary>
        /// <param name="logLevel">Log level.</param>
        /// <param name="log">Log message.</param>
        /// <param name="exception">Exception.</param>
        public static void WriteLogCritical(LogLevelL4N logLevel, string log, Exception exception = null) {
            if (logLevel.Equals(LogLevelL4N.Debug)) {
                loggerFatal.Debug(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Error)) {
                if (exception != null)
                    loggerFatal.Error(log, exception);
                else
                    loggerFatal.Error(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Fatal)) {
                loggerFatal.Fatal(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Info)) {
                loggerFatal.Info(log);
            }
            else if (logLevel.Equals(LogLevelL4N.Warn)) {
                loggerFatal.Warn(log);
            }
        }

        /// <summary>
        /// Goes to the second logger at debug level, unlike the exception overloads, which log
        /// errors through WriteLog and the first logger.
        /// </summary>
        public static void Debug(String s) {
            loggerFatal.Debug(s);
        }

        public static void Debug(String exceptionContext, ApiException e) {
            // The cast picks the Exception overload, so this call does not recurse into itself;
            // the request URL and a JSON dump of the whole exception follow at debug level.
            Debug(exceptionContext, (Exception)e);
            Debug("-Request");
            Debug(e.Url);
            Debug("-Data");
            Debug(JsonConvert.SerializeObject(e, Newtonsoft.Json.Formatting.Indented));
        }

        public static void Debug(String exceptionContext, Exception e) {
            Logger.WriteLog(LogLevelL4N.Error, exceptionContext);
            // Writes four entries per exception, from outermost to innermost: stack trace,
            // message, line number of the top frame, and an empty separator.
            while (e != null) {
                Logger.WriteLog(LogLevelL4N.Error, e.StackTrace);
                Logger.WriteLog(LogLevelL4N.Error, e.Message);
                // GetFileLineNumber gives 0 when no debug symbols are available for that frame.
                Logger.WriteLog(LogLevelL4N.Error, new StackTrace(e, true).GetFrame(0).GetFileLineNumber().ToString());
                Logger.WriteLog(LogLevelL4N.Error, "");
                e = e.InnerException;
            }
        }
    }
}
