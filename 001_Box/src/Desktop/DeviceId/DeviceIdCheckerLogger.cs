/*
 * Abstract logging sink used by DeviceIdChecker at Debug, Info, Warning and Error levels, plus
 * exception logging. Every method receives the caller's file path, line number and member name,
 * which the compiler fills in through the Caller* attributes when the caller omits them.
 */
using System;
using System.Runtime.CompilerServices;

namespace Box.Desktop.DeviceId
{
    public abstract class DeviceIdCheckerLogger
    {
        /// <summary>
        /// A single-value sentinel placed between the message and the caller-info parameters. A
        /// second positional string then cannot bind to filePath, because it fails to convert to
        /// ArgStop.
        /// </summary>
        public enum ArgStop { Stop }; // Until we get proper optional arg support, we need this to execute variadic stuff.

        public abstract void Debug(string message, ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null);

        public abstract void Info(string message, ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null);

        public abstract void Warning(string message, ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null);

        public abstract void Error(string message, ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null);

        /// <summary>
        /// The message is optional here, so CheckDeviceId can log an exception on its own.
        /// </summary>
        public abstract void LogException(Exception ex, string message = null, ArgStop stop = ArgStop.Stop,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string callerName = null);
    }
}
