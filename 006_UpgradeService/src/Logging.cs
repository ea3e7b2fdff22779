using System.Diagnostics;
using System.Text;
using log4net;

namespace UpgradeService
{
    /// <summary>
    /// Initializes logging.
    /// </summary>
    public sealed class Logging
    {
        /// <summary>
        /// The MDC value is set on each call, so layouts that use the "user" property always find a
        /// value.
        /// </summary>
        private const string WindowsApplication = "Windows Application";
        private const string User = "user";
        
        // Use string.Empty instead of empty string
        // Use string interpolation instead of string.Format
        // Log(exc, message) instead of Log(exc.ToString(), ..) or Log(String.Format(..))

        private static readonly ILog Logger;

        /// <summary>
        /// log4net loggers pick up configuration applied after they are obtained, so this logger
        /// follows the XML settings loaded below.
        /// </summary>
        static Logging()
        {
            Logger = LogManager.GetLogger(typeof(Logging));
            try
            {
                // Make sure configurator has been run to setup the config, ignore if it throws an exception (unit tests)
                log4net.Config.XmlConfigurator.Configure();
            }
            catch
            { }
        }

        /// <summary>
        /// Adds namespace-class-method instead of namespace-method
        /// </summary>
        public static string GetModuleAndMethodName()
        {
            string line;
            var st = new StackTrace(true);

            // Frame 0 is this method and frame 1 its caller, so the result names the calling
            // method. FrameCount >= 1 only guarantees frame 0; a missing frame 1 is retried
            // without file info.
            if (st.FrameCount >= 1)
            {
                StackFrame sf = st.GetFrame(1);

                if (sf == null)
                {
                    // fall back to caller method
                    st = new StackTrace();
                    sf = st.GetFrame(1);
                }

                var mi = sf.GetMethod();

                // For example, "InstallerLogsManager.SendMetric on line number [0] ".
                // GetFileLineNumber gives 0 when no symbols are available.
                line = mi.DeclaringType.Name + "." + mi.Name + " on line number [" + sf.GetFileLineNumber() + "] ";
            }
            else
            {
                line = string.Empty;
            }

            return line;
        }

        /// <summary>
        /// Logs the message to the configured log destination, if it is at least the specified log-level or higher.
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="level">Message importance</param>
        public static void Log(string message, LogLevel level)
        {
            Log(message, level, string.Empty);
        }

        /// <summary>
        /// Logs the message to the configured log destination, if it is at least the specified log-level or higher.
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="level">Message importance</param>
        /// <param name="context">Context is a string that was earlier pushed on the stack</param>
        public static void Log(string message, LogLevel level, string context)
        {
            // Every Push is matched by the Pop in finally, keeping the NDC stack balanced.
            // Exceptions from logging are swallowed, so logging never throws into callers.
            try
            {
                MDC.Set(User, WindowsApplication);
                NDC.Push(context);
                LogWithLevel(message, level);
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                NDC.Pop();
            }
        }

        /// <summary>
        /// Logs an exception with the configured log destination.
        /// </summary>
        /// <param name="ex">The exception thrown</param>
        public static void LogException(System.Exception ex, string additionalMessage)
        {
            try
            {
                // Exception.ToString already includes inner exceptions, so each inner exception
                // appears again after the outer text.
                var sb = new StringBuilder(string.Empty);
                sb.Append(additionalMessage + " ");
                sb.Append(ex);

                for (System.Exception inEx = ex.InnerException; inEx != null; inEx = inEx.InnerException)
                {
                    sb.Append(inEx);
                }

                NDC.Push(string.Empty);
                Logger.Error(sb.ToString());

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                NDC.Pop();
            }
        }

        public static void LogException(System.Exception ex, string additionalMessage, string classAndModuleName)
        {
            try
            {
                var sb = new StringBuilder(string.Empty);
                // An empty message becomes " has an error!!!" and any other is prefixed with " -
                // ". For example, ("Main.Run", "timeout") logs "Main.Run - timeout" with the
                // exception attached.
                additionalMessage = additionalMessage == string.Empty ? " has an error!!!" : " - " + additionalMessage;
                sb.Append(classAndModuleName + additionalMessage);
                
                MDC.Set(User, WindowsApplication);
                NDC.Push(string.Empty);
                Logger.Error(sb.ToString(), ex);

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                NDC.Pop();
            }
        }
        
        public static void LogData(string additionalMessage, string classAndModuleName, LogLevel level)
        {
            try
            {
                var sb = new StringBuilder(string.Empty);
                // The context and the message are joined with no separator.
                sb.Append(classAndModuleName + additionalMessage);

                NDC.Push(string.Empty);
                MDC.Set(User, WindowsApplication);
                LogWithLevel(sb.ToString(), level);

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                NDC.Pop();
            }
        }

        /// <summary>
        /// Any level value outside the enum falls back to Debug.
        /// </summary>
        private static void LogWithLevel(string message, LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal:
                    Logger.Fatal(message);
                    break;
                case LogLevel.Err:
                    Logger.Error(message);
                    break;
                case LogLevel.Warn:
                    Logger.Warn(message);
                    break;
                case LogLevel.Info:
                    Logger.Info(message);
                    break;
                case LogLevel.Debug:
                    Logger.Debug(message);
                    break;
                default:
                    Logger.Debug(message);
                    break;
            }
        }
        
        /// <summary>
        /// Importance of the log message
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// Debug messages
            /// </summary>
            Debug = 0,

            /// <summary>
            /// Informational messages
            /// </summary>
            Info = 1,

            /// <summary>
            /// Warning message
            /// </summary>
            Warn = 2,

            /// <summary>
            /// Error message
            /// </summary>
            Err = 3,

            /// <summary>
            /// Fatal message
            /// </summary>
            Fatal = 4
        }
    }
}
