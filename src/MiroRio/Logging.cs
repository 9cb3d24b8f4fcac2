/*
 * Configures log4net in code the first time Logger is touched. Existing root appenders are
 * removed, the root level is set to Debug, and a size-rolling UTF-8 file appender is attached.
 * Each line includes class and method names read from per-thread properties, which SetParams or
 * Utils.SetLogParams must set on the calling thread before logging.
 */
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Runtime.InteropServices;
using System.Text;

namespace MiroRio {
    public enum LogType {
        Info,
        Debug,
        Warn,
        Error,
        Fatal
    }

    [ComVisible(false)]
    public class Logger {

        #region constants

        private const string LOG_NAMESPACE = "MiroRio";

        private const string LOG_FILENAME_PREFIX = @"logs\";

        #endregion

        #region fields

        private static readonly log4net.Core.Level LOG_LEVEL = log4net.Core.Level.Debug;
        public static readonly log4net.ILog log;

        #endregion

        #region static constructor
        static Logger() {

            log = log4net.LogManager.GetLogger(LOG_NAMESPACE);
            Hierarchy hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.Level = LOG_LEVEL;

            // property{class} and property{method} read the ThreadContext keys set by SetParams,
            // left-aligned in 15- and 20-character columns.
            string sLogFilePattern = "%d{yyyy-MM-dd HH:mm:ss.fff} %-5p %-15property{class} %-20property{method} %m %n";

            PatternLayout logLayout = new PatternLayout();
           logLayout.ConversionPattern = sLogFilePattern;
           logLayout.ActivateOptions();

            RollingFileAppender rollingAppender = new RollingFileAppender();
          rollingAppender.Name = "RollingFileBySize";
          rollingAppender.File = LOG_FILENAME_PREFIX + LOG_NAMESPACE;
          rollingAppender.AppendToFile = true;
          rollingAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
          // MinimalLock holds the file open only during each write, so other processes can open it
          // between writes.
          rollingAppender.LockingModel = new FileAppender.MinimalLock();
          // Keeps at most 5 backups of up to 100MB each; a non-negative CountDirection gives the
          // newest backup the highest number instead of renaming the older ones.
          rollingAppender.MaxSizeRollBackups = 5;
          rollingAppender.MaximumFileSize = "100MB";
          rollingAppender.StaticLogFileName = true;
          rollingAppender.Encoding = Encoding.UTF8;
          rollingAppender.CountDirection = 1;
          rollingAppender.PreserveLogFileNameExtension = true;
          rollingAppender.Layout = logLayout;
          rollingAppender.ActivateOptions();

          hierarchy.Root.AddAppender(rollingAppender);
          // This overload also adds log4net's default console appender to the root, so output goes
          // to the console as well.
          BasicConfigurator.Configure(hierarchy);

        }

        #endregion

        #region methods
        public static void SetParams(string ClassName, string MethodName)
        {
            log4net.ThreadContext.Properties["class"] = ClassName;
            log4net.ThreadContext.Properties["method"] = MethodName;
        }
        #endregion

    }

}
