/*
 * Adapts the DeviceIdCheckerLogger callbacks to the shared Logging facility, with one severity per
 * override. Each message is prefixed with DeviceId:: plus the calling member and line, which the
 * compiler fills in through the caller-info attributes. stop and filePath are accepted but not
 * used.
 */
using System;
using System.Runtime.CompilerServices;
using Box.Desktop.DeviceId;

namespace Box.GlobalLibrary.DeviceId
{
    public class DeviceIdCheckerLoggerImpl : DeviceIdCheckerLogger
    {
        public override void Debug(
            string message,
            ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null)
        {
            Logging.LogDebug("DeviceId::" + callerName + "(" + lineNumber + "): " + message);
        }

        public override void Error(
            string message,
            ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null)
        {
            Logging.LogError("DeviceId::" + callerName + "(" + lineNumber + "): " + message);
        }

        public override void Info(
            string message,
            ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null)

        {
            Logging.LogInfo("DeviceId::" + callerName + "(" + lineNumber + "): " + message);
        }

        public override void LogException(
            Exception ex,
            string message = null,
            ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null)
        {
            // A null message concatenates as empty, so the text ends in "): " and the exception
            // itself carries the detail.
            Logging.LogException(ex, "DeviceId::" + callerName + "(" + lineNumber + "): " + message);
        }

        public override void Warning(
            string message,
            ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null)
        {
            // Warnings go through the general Log call with an explicit Warn level and a
            // module-and-method name taken from Logging, rather than through a level-specific
            // helper.
            Logging.Log("DeviceId::" + callerName + "(" + lineNumber + "): " + message, Logging.LogLevel.Warn,
                Logging.GetModuleAndMethodName(2));
        }
    }
}
