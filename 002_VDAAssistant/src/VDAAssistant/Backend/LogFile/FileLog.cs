/*
 * Wraps a log4net logger behind the static Instance. CreateLog reloads the repository's
 * configuration from the config file and points its first file appender at the folder set through
 * LogPath. It then publishes that appender's file path and folder name in Variable. Setting
 * LogPath rebuilds Instance at once, and the logging methods pass straight to log4net.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.LogFile
{
    /// <summary>
    /// The run's log, written through log4net as log4net.config (beside the back end) says.
    /// </summary>
    public class FileLog
    {
        /// <summary>
        /// Created once and reused, because log4net refuses a second repository with the same name.
        /// </summary>
        private static ILoggerRepository repository;
        private static string logPath;
        private readonly ILog log;

        private FileLog(ILog log)
        {
            this.log = log;
        }

        public static FileLog Instance { get; set; }

        /// <summary>
        /// Configures log4net from Variable.log4NetPath and returns the log. A log path set before
        /// (Invoke-SetLogPath) stays in force.
        /// </summary>
        public static FileLog CreateLog()
        {
            if (repository == null)
            {
                repository = LogManager.CreateRepository(Constant.AppName);
            }
            // Clears earlier appenders so a reconfigure does not write each line twice.
            repository.ResetConfiguration();
            XmlConfigurator.Configure(repository, new FileInfo(Variable.log4NetPath));
            FileAppender appender = repository.GetAppenders().OfType<FileAppender>().FirstOrDefault();
            if (appender != null)
            {
                if (logPath != null)
                {
                    appender.File = logPath;
                    // Needed for the new file name to take effect.
                    appender.ActivateOptions();
                }
                // Other steps place their reports beside this file.
                Variable.localLogPath = appender.File;
                Variable.logFolderName = Path.GetFileName(Path.GetDirectoryName(appender.File));
            }
            return new FileLog(LogManager.GetLogger(Constant.AppName, "VDAAssistant"));
        }

        /// <summary>
        /// The folder that the log goes to from now on.
        /// </summary>
        public static string LogPath
        {
            get { return logPath == null ? null : Path.GetDirectoryName(logPath); }
            set
            {
                // Setting "C:\Temp\out" stores "C:\Temp\out\<AppName>.log"; the getter then
                // returns "C:\Temp\out".
                logPath = Path.Combine(Path.GetFullPath(value), Constant.AppName + ".log");
                Instance = CreateLog();
            }
        }

        public void Debug(object message) { log.Debug(message); }

        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }

        public void Info(object message) { log.Info(message); }

        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }

        public void Warn(object message) { log.Warn(message); }

        public void Error(object message) { log.Error(message); }

        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
    }
}
