/*
 * Shared helpers for the desktop add-ins. They map file extensions to tree-node icon keys, grant
 * NTFS permissions, write through log4net, read registry values, look up WinHTTP proxy settings
 * and zip the current day's log files. Logging is the hub: FileSystemUtils and ZippingProcess
 * report failures through it, and ZippingProcess asks the log4net repository where the log files
 * live before copying and zipping them. Logging's static constructor loads the log4net XML
 * configuration once, before the first log call. Each public logging method pushes an entry onto
 * the thread's NDC stack and pops it again in a finally block. Many helpers catch exceptions and
 * return false, an empty string or a default value instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web;
using log4net;
using System.Diagnostics;
using System.Security.Permissions;
using System;
using System.Security.AccessControl;
using log4net.Appender;
using System.Configuration;
using System.Reflection;
using System.Windows.Forms;


namespace Box.GlobalLibrary
{
    /// <summary>
    /// Holds the extension lists. The public ones list formats per application. The private ones
    /// are checked in a fixed order by SetImageForExtension and GetImageForExtension to choose an
    /// icon key. Entries include the leading dot and are compared case-sensitively.
    /// </summary>
    public class Extensions
    {
        /// <summary>
        /// These public lists are plain mutable static lists, so a caller that adds or removes an
        /// entry changes them for the whole process.
        /// </summary>
        public static List<string> WordSupportedFormats = new List<string> { ".doc", ".docm", ".docx", ".dot", ".dotx", ".dotm", ".mht", ".rtf", ".txt", ".htm", ".html", ".xml", ".mhtml", ".txt", ".odt" };
        public static List<string> ExcelSupportedFormats = new List<string> { ".xls", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".xltm", ".xlt", ".xlam", ".xla", ".xlw", ".csv", ".ods" };
        public static List<string> PowerpointSupportedFormats = new List<string> { ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".ppsm", ".ppam", ".potx", ".ppa", ".mht", ".mhtml", ".odp", ".pot", ".potm" };
        public static List<string> VisioSupportedFormats = new List<string> { ".vsd", ".vsdx", ".vdx", ".vss", ".vst", ".vtx", ".vsw", ".vdw" };
        public static List<string> ProjectSupportedFormats = new List<string> { ".mpp", ".mppx", ".mpd", ".mpt", ".mpw" };
        /// <summary>
        /// Several icon lists overlap, so the order of the checks decides the icon. For example,
        /// .xls is in both the Xls and Xlsx lists but gets Xls because that list is checked first,
        /// and .txt gets Doc rather than Docx for the same reason.
        /// </summary>
        private static List<string> XlsImageFormats = new List<string> { ".xls", ".ods" };
        private static List<string> XlsxImageFormats = new List<string> { ".xls", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".xltm", ".xlt", ".xlam", ".xla", ".xlw", ".csv" };
        private static List<string> PptImageFormats = new List<string> { ".ppt", ".odp" };
        private static List<string> PptxImageFormats = new List<string> { ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".ppsm", ".ppam", ".potx", ".ppa", ".pot", ".potm" };
        private static List<string> MppImageFormats = new List<string> { ".mpp" };
        private static List<string> MppxImageFormats = new List<string> { ".mpp", ".mppx", ".mpd", ".mpt", ".mpw" };
        private static List<string> VsdImageFormats = new List<string> { ".vsd" };
        private static List<string> VsdxImageFormats = new List<string> { ".vsd", ".vsdx", ".vdx", ".vss", ".vst", ".vtx", ".vsw", ".vdw" };
        private static List<string> DocImageFormats = new List<string> { ".doc", ".txt", ".odt" };
        private static List<string> DocxImageFormats = new List<string> { ".docm", ".docx", ".dot", ".dotx", ".dotm", ".mht", ".rtf", ".xml", ".mhtml", ".txt" };
        private static List<string> HtmlImageFormats = new List<string> { ".mht", ".mhtml", ".htm", ".html" };
        private static List<string> PdfImageFormats = new List<string> { ".pdf" };
        private static List<string> ZipImageFormats = new List<string> { ".zip", ".7zip" };
        private static List<string> RarImageFormats = new List<string> { ".rar" };
        private static List<string> JpgImageFormats = new List<string> { ".jpg", ".gif", ".bmp", ".png" };

        /// <summary>
        /// Sets both ImageKey and SelectedImageKey so the icon does not change when the node is
        /// selected. List.Contains compares exactly, so ".PDF", "pdf" without its dot, or null all
        /// fall through to Default.
        /// </summary>
        public static void SetImageForExtension(string fileExtension, ServerExplorerNode node)
        {

            // Example: ".mht" is not in the Xls, Xlsx, Ppt, Pptx, Mpp, Mppx, Vsd, Vsdx or Doc
            // lists. It is found in the Docx list and so gets Docx, never reaching the Html check.
            if (XlsImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Xls";
                node.SelectedImageKey = "Xls";
            }
            else if (XlsxImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Xlsx";
                node.SelectedImageKey = "Xlsx";

            }
            else if (PptImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Ppt";
                node.SelectedImageKey = "Ppt";

            }
            else if (PptxImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Pptx";
                node.SelectedImageKey = "Pptx";

            }
            else if (MppImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Mpp";
                node.SelectedImageKey = "Mpp";

            }
            else if (MppxImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Mppx";
                node.SelectedImageKey = "Mppx";

            }
            else if (VsdImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Vsd";
                node.SelectedImageKey = "Vsd";

            }
            else if (VsdxImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Vsdx";
                node.SelectedImageKey = "Vsdx";

            }
            else if (DocImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Doc";
                node.SelectedImageKey = "Doc";

            }
            else if (DocxImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Docx";
                node.SelectedImageKey = "Docx";

            }
            else if (HtmlImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Html";
                node.SelectedImageKey = "Html";

            }
            else if (PdfImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Pdf";
                node.SelectedImageKey = "Pdf";

            }
            else if (ZipImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Zip";
                node.SelectedImageKey = "Zip";

            }
            else if (RarImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Rar";
                node.SelectedImageKey = "Rar";

            }
            else if (JpgImageFormats.Contains(fileExtension))
            {
                node.ImageKey = "Jpg";
                node.SelectedImageKey = "jpg";

            }
            else
            {
                // Unknown, differently cased and null extensions all end here.
                node.ImageKey = "Default";
                node.SelectedImageKey = "Default";
            }
        }

        /// <summary>
        /// Uses the same lookup order as SetImageForExtension but returns the key instead of
        /// assigning it. The two chains must change together, or nodes built from this string will
        /// show different icons from nodes set by SetImageForExtension.
        /// </summary>
        public static string GetImageForExtension(string fileExtension)
        {
            if (XlsImageFormats.Contains(fileExtension))
            {
                return "Xls";
            }
            else if (XlsxImageFormats.Contains(fileExtension))
            {
                return "Xlsx";
            }
            else if (PptImageFormats.Contains(fileExtension))
            {
                return "Ppt";
            }
            else if (PptxImageFormats.Contains(fileExtension))
            {
                return "Pptx";
            }
            else if (MppImageFormats.Contains(fileExtension))
            {
                return "Mpp";
            }
            else if (MppxImageFormats.Contains(fileExtension))
            {
                return "Mppx";
            }
            else if (VsdImageFormats.Contains(fileExtension))
            {
                return "Vsd";
            }
            else if (VsdxImageFormats.Contains(fileExtension))
            {
                return "Vsdx";
            }
            else if (DocImageFormats.Contains(fileExtension))
            {
                return "Doc";
            }
            else if (DocxImageFormats.Contains(fileExtension))
            {
                return "Docx";
            }
            else if (HtmlImageFormats.Contains(fileExtension))
            {
                return "Html";
            }
            else if (PdfImageFormats.Contains(fileExtension))
            {
                return "Pdf";
            }
            else if (ZipImageFormats.Contains(fileExtension))
            {
                return "Zip";
            }
            else if (RarImageFormats.Contains(fileExtension))
            {
                return "Rar";
            }
            else if (JpgImageFormats.Contains(fileExtension))
            {
                return "Jpg";
            }
            else
            {
                // Unknown, differently cased and null extensions all return Default.
                return "Default";
            }
        }
    }

    /// <summary>
    /// Class contains File System Utilities
    /// </summary>
    public class FileSystemUtils
    {
        /// <summary>
        /// Create a new folder if its not exist and add Inherit permission to that folder for given user account
        /// </summary>
        /// <param name="folderPath">folder path</param>
        /// <param name="account">well known sid type:
        /// Create a well-known SidType from a constant defined in WellKnownSidType enumeration.</param>
        /// <param name="permissions">file system rights to be added to folder</param>
        public static bool CreateFolderWithInheritPermissions(string folderPath, WellKnownSidType account, FileSystemRights permissions)
        {
            // An existing folder counts as success; only a failed creation stops the call before
            // permissions are touched.
            bool isFolderCreated = CreateDirectory(folderPath);
            if (!isFolderCreated)
                return false;

            // Returns false when reading or writing the ACL fails; a folder created above is left
            // in place in that case.
            return AddInheritPermissions(folderPath, account, permissions);
        }

        /// <summary>
        /// Add permissions to File for given user account
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="account">well known sid type:
        /// Create a well-known SidType from a constant defined in WellKnownSidType enumeration.</param>
        /// <param name="permissions">file system rights to be added to file</param>
        public static bool AddPermissionsToFile(string filePath, WellKnownSidType account, FileSystemRights permissions)
        {
            try
            {
                // SecurityIdentifier is built with a null domain, which works only for well-known
                // SID types that need no domain. Other types make the constructor throw, and the
                // catch turns that into false.
                FileSystemAccessRule fileRule = new FileSystemAccessRule(new SecurityIdentifier(account, null), permissions, AccessControlType.Allow);
                FileSecurity fileST = File.GetAccessControl(filePath);
                // SetAccessRule removes the account's existing explicit Allow rules on the file
                // and adds this one. The given rights therefore replace that account's old
                // explicit Allow rights rather than adding to them.
                fileST.SetAccessRule(fileRule);
                File.SetAccessControl(filePath, fileST);
            }
            catch (System.Exception ex)
            {
                Logging.LogError("Could not set permissions to " + filePath);
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                // Any failure, such as a missing file or no right to change the ACL, is logged and
                // reported as false instead of being thrown.
                return false;
            }
            return true;
        }

        /// <summary>
        /// create a new folder if its not exist
        /// </summary>
        /// <param name="folderPath">folder path</param>
        private static bool CreateDirectory(string folderPath)
        {
            // An existing folder is accepted as it is; its permissions are not checked here.
            if (!Directory.Exists(folderPath))
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch (System.Exception ex)
                {
                    Logging.LogError("Could not create folder " + folderPath);
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Add Inherit permission to folder for given user account
        /// </summary>
        /// <param name="folderPath">folder path</param>
        /// <param name="account">well known sid type:
        /// Create a well-known SidType from a constant defined in WellKnownSidType enumeration.</param>
        /// <param name="permissions">file system rights to be added to folder</param>
        private static bool AddInheritPermissions(string folderPath, WellKnownSidType account, FileSystemRights permissions)
        {
            try
            {
                // Reads the folder's current ACL so the new rules are merged into it rather than
                // replacing the whole list.
                DirectorySecurity dirAccessRules = Directory.GetAccessControl(folderPath);

                SecurityIdentifier securityIdentifier = new SecurityIdentifier(account, null);
                // Two rules carry the same rights: one inherited by subfolders (ContainerInherit)
                // and one inherited by files (ObjectInherit). PropagationFlags.None lets both
                // apply to the folder itself and flow to every level below it.
                FileSystemAccessRule inheritAccessRule = new FileSystemAccessRule(securityIdentifier,
                    permissions, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
                FileSystemAccessRule objectAccessRule = new FileSystemAccessRule(securityIdentifier,
                    permissions, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow);

                // SetAccessRule first clears the account's explicit Allow rules and adds the
                // container rule; AddAccessRule then adds the file rule next to it. If the two
                // calls were swapped, the Set call would drop the file rule just added.
                dirAccessRules.SetAccessRule(inheritAccessRule);
                dirAccessRules.AddAccessRule(objectAccessRule);

                // Nothing changes on disk until this write, so a failure before it leaves the
                // folder's ACL untouched.
                Directory.SetAccessControl(folderPath, dirAccessRules);
            }
            catch (System.Exception ex)
            {
                Logging.LogError("Could not set permissions to folder " + folderPath);
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// Manages logging operations throughout the App
    /// </summary>
    public sealed class Logging
    {
        /// <summary>
        /// Created in the static constructor and shared by every logging method in this class.
        /// </summary>
        private static ILog logger;
        /// <summary>
        /// Stored in log4net's MDC under the key "user" by Log, the three-argument LogException and
        /// LogData, so layouts that print that property show this fixed text.
        /// </summary>
        private const string WINDOWS_APPLICATION = "Windows Application";
        private const string USER = "user";

        /// <summary>
        /// String flag with the default "true"; in this code only the property below reads or
        /// writes it.
        /// </summary>
        static string box_Application_Debug_Mode = "true";


        /// <summary>
        /// Runs once, before the first use of Logging. Configure() reads the log4net section of the
        /// application configuration. A failure there is swallowed, so later logging calls are not
        /// affected by a broken configuration section.
        /// </summary>
        static Logging()
        {
            logger = LogManager.GetLogger(typeof(Logging));
            try
            {
                log4net.Config.XmlConfigurator.Configure();
            }
            catch (System.Exception)
            {
            }
        }

        public static string Box_Application_Debug_Mode
        {
            get
            {
                return box_Application_Debug_Mode;
            }
            set
            {
                box_Application_Debug_Mode = value;
            }
        }

        /// <summary>
        /// Gets strack backtrace at given level.
        /// </summary>
        /// <returns></returns>
        public static string GetModuleAndMethodName(int level=1)
        {
            // Stays empty when the stack has fewer frames than the requested level.
            string outputStr = string.Empty;
            // Frame 0 is this method, 1 is its caller and 2 is the caller's caller. The LogX
            // wrappers pass 2 so the context names the code that called them, not the wrapper
            // itself.
            StackTrace st = new StackTrace(true);
            if(st.FrameCount>= level)
            {
                StackFrame sf = st.GetFrame(level);
                if (sf == null)
                {
                    // If no frame exists at that level, a second trace without file information is
                    // tried.
                    st = new StackTrace();
                    sf = st.GetFrame(level);
                }
                MethodBase mb = sf.GetMethod();
                // Methods with no declaring type, such as dynamic methods, produce only ".Name"
                // after the file part.
                string moduleName = mb.DeclaringType != null ? mb.DeclaringType.Name : string.Empty;
                // Gives text such as "Foo.cs[42] Foo.Bar" with the full path of the file. Without
                // debug symbols the file name is empty and the line number is 0, giving "[0]
                // Foo.Bar".
                outputStr = sf.GetFileName() + "[" + sf.GetFileLineNumber() + "] " + moduleName + "." + mb.Name;
            }
           
            return outputStr;
        }


        #region Log Info

        /// <summary>
        /// logs LOG_INFO messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogInfo(string message)
        {
            // Level 2 skips this wrapper so the context points at LogInfo's caller. Calling
            // Log(message, level) here would take frame 2 from inside Log and name this wrapper
            // instead.
            Log(message, LogLevel.Info, GetModuleAndMethodName(2));
        }


        /// <summary>
        /// logs LOG_INFO messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogInfo(string format, object arg0)
        {
            // string.Format runs before Log's catch is reached, so a bad format string or a
            // missing argument throws FormatException out of these overloads.
            Log(string.Format(format, arg0), LogLevel.Info, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs LOG_INFO messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogInfo(string format, object arg0, object arg1)
        {
            Log(string.Format(format, arg0, arg1), LogLevel.Info, GetModuleAndMethodName(2));
        }


        /// <summary>
        /// logs LOG_INFO messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogInfo(string format, object arg0, object arg1, object arg2)
        {
            Log(string.Format(format, arg0, arg1, arg2), LogLevel.Info, GetModuleAndMethodName(2));
        }

        #endregion

        #region Log Debug

        /// <summary>
        /// logs LOG_DEBUG messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogDebug(string message)
        {
            // Same pattern as the LogInfo overloads, written at Debug level. Whether the message
            // appears depends on the level log4net has configured for this logger.
            Log(message, LogLevel.Debug, GetModuleAndMethodName(2));
        }


        /// <summary>
        /// logs LOG_DEBUG messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogDebug(string format, object arg0)
        {
            Log(string.Format(format, arg0), LogLevel.Debug, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs LOG_DEBUG messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogDebug(string format, object arg0, object arg1)
        {
            Log(string.Format(format, arg0, arg1), LogLevel.Debug, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs LOG_DEBUG messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogDebug(string format, object arg0, object arg1, object arg2)
        {
            Log(string.Format(format, arg0, arg1, arg2), LogLevel.Debug, GetModuleAndMethodName(2));
        }

        #endregion

        #region Log Error

        /// <summary>
        /// logs LOG_ERROR messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogError(string message)
        {
            // Error level. FileSystemUtils and ZippingProcess call this together with LogException
            // when an operation fails.
            Log(message, LogLevel.Err, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs LOG_ERROR messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogError(string format, object arg0)
        {
            Log(string.Format(format, arg0), LogLevel.Err, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs LOG_ERROR messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogError(string format, object arg0, object arg1)
        {
            Log(string.Format(format, arg0, arg1), LogLevel.Err, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs LOG_ERROR messages to file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        public static void LogError(string format, object arg0, object arg1, object arg2)
        {
            Log(string.Format(format, arg0, arg1, arg2), LogLevel.Err, GetModuleAndMethodName(2));
        }

        #endregion
        /// <summary>
        /// logs messages to a debug file
        /// </summary>
        /// <param name="message"> message to be logged to debug file</param>
        /// <param name="level">log level - it could be debug, info, warning, error or fatal</param>
        public static void Log(string message, LogLevel level = LogLevel.Info)
        {
            // Passes 2 so the context names the code that called this overload, not this method.
            Log(message, level, GetModuleAndMethodName(2));
        }

        /// <summary>
        /// logs messages to a debug file
        /// </summary>
        /// <param name="message">message to be logged to debug file</param>
        /// <param name="level">log level - it could be debug, info, warning, error or fatal</param>
        /// <param name="context">Context of the message</param>
        public static void Log(string message, LogLevel level, string context)
        {
            try
            {
                // MDC values are per thread in log4net, so the user value is set again on every
                // call, whichever thread makes it.
                log4net.MDC.Set(USER, WINDOWS_APPLICATION);
                // The context becomes the innermost NDC entry for this write. The finally block
                // pops it so the stack does not grow with each call.
                log4net.NDC.Push(context);

                if (level == LogLevel.Debug)
                {
                    logger.Debug(message);
                }
                else if (level == LogLevel.Err)
                {
                    logger.Error(message);
                }
                else if (level == LogLevel.Fatal)
                {
                    logger.Fatal(message);
                }
                else if (level == LogLevel.Info)
                {
                    logger.Info(message);
                }
                else if (level == LogLevel.Warn)
                {
                    logger.Warn(message);
                }
                else
                {
                    // Reached only for values outside the five named levels, such as a cast
                    // integer like (LogLevel)9; these are written at Debug.
                    logger.Debug(message);
                }
            }
            catch { }
            finally
            {
                log4net.NDC.Pop();
            }

        }

        /// <summary>
        /// logs exceptions to debug file
        /// </summary>
        /// <param name="ex">exceptionto be logged to debug file</param>
        public static void LogException(Exception ex, string additionalMessage = "")
        {
            try
            {
                StringBuilder exceptionMsg = new StringBuilder("");
                // Example: "Foo.cs[10] A.B" with an IOException gives "Foo.cs[10] A.B
                // System.IO.IOException: ...". The text of each inner exception is then appended
                // with no separator.
                exceptionMsg.Append(additionalMessage + " ");
                exceptionMsg.Append(ex);

                Exception innerEx = ex.InnerException;
                while (innerEx != null)
                {
                    exceptionMsg.Append(innerEx);
                    innerEx = innerEx.InnerException;
                }
                // An empty NDC entry leaves the context slot blank for this record, and the
                // finally block pops it. This overload does not set the MDC user value, so the
                // record shows whatever value this thread last set, if any.
                log4net.NDC.Push("");
                logger.Error(exceptionMsg.ToString());
            }
            catch { }
            finally
            {
                log4net.NDC.Pop();
            }
        }

        /// <summary>
        /// logs exceptions to debug file
        /// </summary>
        /// <param name="ex">exceptionto be logged to debug file</param>
        /// <param name="additionalMessage"></param>
        /// <param name="classAndModuleName">class and module name from where the log message is from</param>
        public static void LogException(Exception ex, string additionalMessage, string classAndModuleName)
        {
            try
            {
                StringBuilder exceptionMsg = new StringBuilder("");
                // Example: ("Foo.Bar", "") produces "Foo.Bar has an error!!!", while ("Foo.Bar",
                // "disk full") produces "Foo.Bar - disk full".
                additionalMessage = additionalMessage == string.Empty ? " has an error!!!" : " - " + additionalMessage;
                exceptionMsg.Append(classAndModuleName + additionalMessage);

                log4net.MDC.Set(USER, WINDOWS_APPLICATION);
                log4net.NDC.Push("");
                // Passing ex as the second argument lets log4net render the exception and its
                // stack trace through the layout, rather than in the message text.
                logger.Error(exceptionMsg.ToString(), ex);
            }
            catch { }
            finally
            {
                log4net.NDC.Pop();
            }
        }

        /// <summary>
        /// logs data to debug file
        /// </summary>
        /// <param name="additionalMessage">message that you want to log</param>
        /// <param name="classAndModuleName">class and module name from where the log message is from</param>
        /// <param name="level">log level in which the message should be logged</param>
        public static void LogData(string additionalMessage, string classAndModuleName,
            LogLevel level)
        {
            try
            {
                StringBuilder messageBuilder = new StringBuilder("");
                // The parts are joined with no separator: "Mod.Fn" and ": done" give "Mod.Fn:
                // done".
                messageBuilder.Append(classAndModuleName + additionalMessage);
                log4net.NDC.Push("");
                log4net.MDC.Set(USER, WINDOWS_APPLICATION);

                LogWithLevel(messageBuilder.ToString(), level);
            }
            catch { }
            finally
            {
                log4net.NDC.Pop();
            }

        }

        /// <summary>
        /// logs data to debug file based on given log level
        /// </summary>
        /// <param name="message">message that you want to log</param>
        /// <param name="level">log level in which the message should be logged</param>
        private static void LogWithLevel(string message, LogLevel level)
        {
            // Maps levels the same way as Log; it is private and only LogData uses it.
            switch (level)
            {
                case LogLevel.Debug:
                    logger.Debug(message);
                    break;
                case LogLevel.Err:
                    logger.Error(message);
                    break;
                case LogLevel.Fatal:
                    logger.Fatal(message);
                    break;
                case LogLevel.Info:
                    logger.Info(message);
                    break;
                case LogLevel.Warn:
                    logger.Warn(message);
                    break;
                default:
                    logger.Debug(message);
                    break;
            }
        }

        /// <summary>
        /// enum types used for different types of log levels
        /// </summary>

        public enum LogLevel
        {
            /// <summary>
            /// Debug is 0, so default(LogLevel) means Debug. The aliases below share the values of
            /// these levels, so Warning and Warn, or Error, ERROR and Err, cannot be told apart at
            /// run time and take the same branch in Log and LogWithLevel.
            /// </summary>
            Debug,
            Info,
            Warn,
            Err,
            Fatal,
            // Other names the callers use for the same levels.
            Verbose = Debug, INFO = Info, Warning = Warn, Error = Err, ERROR = Err, Alert = Fatal
        }
    }

    /// <summary>
    /// Reads registry values by hive and explicit view. The view decides whether the 32-bit or the
    /// 64-bit branch of the hive is read, whatever the bitness of the process.
    /// </summary>
    public class RegistryUtilities
    {
        /// <summary>
        /// A setting under HKLM\Software\Box\Box for Office (32-bit view), or defaultValue when it is not set.
        /// </summary>
        public static string Setting(string valueName, string defaultValue)
        {
            // Creates a throwaway instance because the reading methods are instance members. A
            // missing key or value returns defaultValue, but exceptions such as a denied read are
            // not caught.
            return new RegistryUtilities().GetValue(RegistryHive.LocalMachine, RegistryView.Registry32, @"Software\Box\Box for Office", valueName, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// Unpacks hive, view, key path and value name from the tuple. Because it is virtual, a
        /// derived class can replace how values are looked up.
        /// </summary>
        public virtual bool GetValue(Tuple<RegistryHive, RegistryView, string, string> path, out string value)
        {
            return GetValue(path.Item1, path.Item2, path.Item3, path.Item4, out value);
        }

        public bool GetValue(RegistryHive registryHive, RegistryView registryView, string registryLocation, string valueName, out string result)
        {
            result = null;

            object objResult = null;

            // Resolves to the private overload because objResult is declared as object.
            bool isSuccess = this.GetValue(registryHive, registryView, registryLocation, valueName, out objResult);

            if (isSuccess)
            {
                // Convert.ToString turns DWORD and QWORD values into decimal text.
                result = Convert.ToString(objResult);
            }

            return isSuccess;
        }

        private bool GetValue(RegistryHive registryHive, RegistryView registryView, string registryLocation, string valueName, out object result)
        {
            result = null;

            // Both keys are disposed on every path, including the early false returns.
            using (RegistryKey keyBase = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                // OpenSubKey with only a name opens the key read-only and returns null when the
                // path does not exist. Lacking read rights throws instead, and nothing here
                // catches that.
                using (RegistryKey key = keyBase.OpenSubKey(registryLocation))
                {
                    if (key == null)
                        return false;

                    // A missing value comes back as null and is mapped to false; an existing empty
                    // string counts as success.
                    object value = key.GetValue(valueName);

                    if (value == null)
                        return false;

                    result = value;

                    return true;
                }
            }
        }
    }


    /// <summary>
    /// TreeNode that carries an arbitrary DataContext object alongside its text and icon keys.
    /// </summary>
    public class ServerExplorerNode : TreeNode
    {
        public ServerExplorerNode()
        {
        }

        /// <summary>
        /// Uses the same key for the normal and selected icon so selecting the node does not change
        /// its picture.
        /// </summary>
        public ServerExplorerNode(string text, string imageKey)
        {
            this.Text = text;
            this.ImageKey = imageKey;
            this.SelectedImageKey = imageKey;
        }

        /// <summary>
        /// Not read by TreeNode itself; code that uses the node stores the object here and casts it
        /// back.
        /// </summary>
        public object DataContext { get; set; }
    }

    /// <summary>
    /// Contains Misc utilities for Outlook Add-in and Office plugins
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Encodes a single URL
        /// </summary>
        public static string UrlEncode(string url)
        {
            // Uses form encoding: spaces become '+' and reserved characters become %XX. Pass a
            // single component such as a query value, because the slashes and colon of a full URL
            // would also be encoded.
            return HttpUtility.UrlEncode(url);
        }

        /// <summary>
        /// Unlike RegistryUtilities.Setting, this opens HKLM through Registry.LocalMachine, which
        /// uses the process's own registry view, so a 64-bit process reads the 64-bit branch.
        /// Returns empty when the key is missing, when Version is not a string value, or when any
        /// exception occurs.
        /// </summary>
        public static string GetBoxForOfficeVersion()
        {
            try
            {
                RegistryKey builderKey;
                if ((builderKey = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office")) != null)
                {
                    return builderKey.GetValue("Version") as string ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }
    }

    /// <summary>
    /// Calls WinHTTP to read the current user's Internet Explorer proxy settings and to resolve the
    /// proxy for a URL by auto-detection or a configuration script URL. The autoDetect and
    /// autoConfigUrl values from GetProxyConfig can be passed straight into GetDynamicProxy.
    /// </summary>
    public class WinINETProxyInfo
    {
        /// <summary>
        /// The AUTOPROXY_* values go into dwFlags and the AUTO_DETECT_TYPE_* values into
        /// dwAutoDetectFlags, and they can be combined with OR.
        /// </summary>
        private const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
        private const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        private const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;
        private const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x00000002;
        private const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        private const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
        private const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;
        /// <summary>
        /// Zero pointers passed to WinHttpOpen when there is no explicit proxy name or bypass list.
        /// </summary>
        static readonly IntPtr WINHTTP_NO_PROXY_NAME = IntPtr.Zero;
        static readonly IntPtr WINHTTP_NO_PROXY_BYPASS = IntPtr.Zero;

        /// <summary>
        /// Field order and sizes must match the native struct. The private reserved fields are
        /// never set, but they keep the later fields at the right offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_AUTOPROXY_OPTIONS
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwFlags;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAutoDetectFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszAutoConfigUrl;
            IntPtr lpvReserved;
            [MarshalAs(UnmanagedType.U4)]
            int dwReserved;
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, which matches the native
            /// field.
            /// </summary>
            public bool fAutoLoginIfChallenged;
        }

        /// <summary>
        /// Null native strings arrive as null, so any of these strings can be null even after a
        /// successful call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool AutoDetect;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string AutoConfigUrl;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Proxy;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProxyBypass;
        }

        /// <summary>
        /// Only lpszProxy is read; the other two fields only hold their place in the layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            int dwAccessType;
            public string lpszProxy;
            string lpszProxyBypass;
        }

        /// <summary>
        /// SetLastError = true makes Marshal.GetLastWin32Error valid right after a failed call.
        /// </summary>
        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WinHttpGetIEProxyConfigForCurrentUser(
            ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig
        );

        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WinHttpGetProxyForUrl(
            IntPtr http,
            string url,
            ref WINHTTP_AUTOPROXY_OPTIONS options,
            ref WINHTTP_PROXY_INFO info
        );

        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr WinHttpOpen(
            string lpszAgent,
             [MarshalAs(UnmanagedType.U4)] int dwAccessType,
            IntPtr lpszProxy,
            IntPtr lpszProxyBypass,
             [MarshalAs(UnmanagedType.U4)] int dwFlags
        );

        [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WinHttpCloseHandle(IntPtr hInternet);

        /// <summary>
        /// On success the outputs are copied from the struct and can be null when the user has no
        /// such setting. On failure they keep their empty defaults and errorCode holds the Win32
        /// error. An exception returns false with errorCode left at 0.
        /// </summary>
        public static bool GetProxyConfig(out bool autoDetect, out string autoConfigUrl, out string proxy, out string proxyBypass, out int errorCode)
        {
            bool success = false;
            autoDetect = false;
            autoConfigUrl = string.Empty;
            proxy = string.Empty;
            proxyBypass = string.Empty;
            errorCode = 0;

            try
            {
                WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
                if (WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig))
                {
                    autoDetect = proxyConfig.AutoDetect;
                    autoConfigUrl = proxyConfig.AutoConfigUrl;
                    proxy = proxyConfig.Proxy;
                    proxyBypass = proxyConfig.ProxyBypass;
                    success = true;
                }
                else
                {
                    errorCode = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception)
            {
            }

            return success;
        }

        /// <summary>
        /// Example: autoDetect true with a non-empty autoConfigUrl sets dwFlags to 1 | 2 = 3 and
        /// dwAutoDetectFlags to 1 | 2 = 3. With autoDetect false and an empty URL, dwFlags stays 0.
        /// </summary>
        public static bool GetDynamicProxy(bool autoDetect, string autoConfigUrl, string url, out string proxy, out int errorCode)
        {
            bool success = false;
            proxy = string.Empty;
            errorCode = 0;

            // The session is opened with the default access type and flags 0, meaning synchronous
            // use. The handle is closed in the finally block on every path through the try.
            IntPtr hSession = WinHttpOpen("Box Desktop", WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, WINHTTP_NO_PROXY_NAME, WINHTTP_NO_PROXY_BYPASS, 0);
            try
            {
                WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions = new WINHTTP_AUTOPROXY_OPTIONS();
                autoProxyOptions.dwFlags = 0;
                autoProxyOptions.dwAutoDetectFlags = 0;
                // Lets WinHTTP send the user's credentials if fetching the configuration script
                // meets an authentication challenge.
                autoProxyOptions.fAutoLoginIfChallenged = true;
                if (autoDetect)
                {
                    autoProxyOptions.dwFlags |= WINHTTP_AUTOPROXY_AUTO_DETECT;
                    autoProxyOptions.dwAutoDetectFlags = (WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A);
                }
                
                if (!string.IsNullOrEmpty(autoConfigUrl))
                {
                    autoProxyOptions.lpszAutoConfigUrl = autoConfigUrl;
                    autoProxyOptions.dwFlags |= WINHTTP_AUTOPROXY_CONFIG_URL;
                }

                WINHTTP_PROXY_INFO proxyInfo = new WINHTTP_PROXY_INFO();
                success = WinHttpGetProxyForUrl(hSession, url, ref autoProxyOptions, ref proxyInfo);
                if (success)
                {
                    proxy = proxyInfo.lpszProxy;
                }
                else
                {
                    // Read at once, before any other call can overwrite the thread's last error.
                    errorCode = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception)
            {
                // An exception returns false with errorCode still 0.
                success = false;
            }
            finally
            {
                WinHttpCloseHandle(hSession);
            }

            return success;
        }
    }

    /// <summary>
    /// Contains Zipping functionality
    /// </summary>
    public class ZippingProcess
    {
        /// <summary>
        /// Gets log file info
        /// </summary>
        /// <returns>log file info</returns>
        private static string getLogFileInfo()
        {
            string logFolderPath = string.Empty;

            try
            {
                // Each FileAppender is read and the folder of the last one is kept.
                // On any error the folder found before the error, or an empty string, is returned.
                log4net.Appender.IAppender[] appenders = log4net.LogManager.GetRepository().GetAppenders();
                logFolderPath = "";
                foreach (IAppender appender in appenders)
                {
                    FileAppender fileAppender = appender as FileAppender;
                    // GetDirectoryName strips the file name, so a log path such as C:\Logs\app.log
                    // gives C:\Logs.
                    if (fileAppender != null)
                        logFolderPath = Path.GetDirectoryName(fileAppender.File);
                }
                return logFolderPath;
            }
            catch (System.Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                return logFolderPath;
            }
        }

        /// <summary>
        /// Convenience overload that returns only the message for the user and drops the success
        /// flag.
        /// </summary>
        public static string processLogToZipFile(string zipFileName)
        {
            string displayMessage = string.Empty;
            processLogToZipFile(zipFileName, out displayMessage);
            return displayMessage;
        }

        /// <summary>
        /// Copies the day's log files into the user's Documents folder and zips the copies into the
        /// configured or default folder. It then deletes the copies and sets a message for the
        /// user. Returns true only when at least one file was zipped.
        /// </summary>
        public static bool processLogToZipFile(string zipFileName, out string displayMessage)
        {
            displayMessage = string.Empty;
            List<string> fileNamesToBeZipped = null;
            string fileName = string.Empty;
            string filePath = string.Empty;
            string copyPath = string.Empty;
            string ZippedPath = string.Empty;
            string ZipFileName = string.Empty;

            try
            {
                fileNamesToBeZipped = new List<string>();
                // A missing appSettings key makes ToString throw on null, which lands in the catch
                // and returns the creation-failed message.
                ZippedPath = System.Configuration.ConfigurationSettings.AppSettings["Box_Application_Log_Zip_File_Path"].ToString();
                ZipFileName = System.Configuration.ConfigurationSettings.AppSettings["Box_Application_Log_Zip_File_Name"].ToString();
                // A non-empty configured name overrides the name passed in.
                if (ZipFileName == "")
                {
                    ZipFileName = zipFileName;
                }
                else
                {
                    zipFileName = ZipFileName;
                }
                // Appends month, day and year as unpadded numbers, then .zip. Each day therefore
                // gets its own name, and a second run on the same day replaces that day's zip.
                zipFileName = zipFileName + "_" + System.DateTime.Now.Month.ToString() + System.DateTime.Now.Day.ToString() + System.DateTime.Now.Year.ToString() + ".zip";
                filePath = getLogFileInfo();
                if (filePath != "")
                {
                    // Only files directly inside the log folder are considered, not subfolders.
                    // Any file there written today counts, whatever its name.
                    string[] LogFilePath = Directory.GetFiles(filePath);

                    foreach (string item in LogFilePath)
                    {
                        if (File.GetLastWriteTime(item).Date == System.DateTime.Now.Date)
                        {
                            fileName = Path.GetFileName(item);
                            if (fileName != "")
                            {
                                // SpecialFolder.Personal is the user's Documents folder, used as
                                // the staging place for the copies.
                                copyPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                if (File.Exists(copyPath + "\\" + fileName))
                                {
                                    // A leftover copy from an earlier run is removed because
                                    // File.Copy without the overwrite flag throws if the target
                                    // exists.
                                    File.Delete(copyPath + "\\" + fileName);
                                }
                                FileIOPermission permissionToFilelocation = new FileIOPermission(FileIOPermissionAccess.AllAccess, copyPath);
                                // Demand throws a SecurityException when code access security
                                // denies full access to the folder, which sends the whole run into
                                // the catch.
                                permissionToFilelocation.Demand();
                                // The zip is built from this copy rather than from the live log
                                // file.
                                File.Copy(filePath + "\\" + fileName, copyPath + "\\" + fileName);

                                fileNamesToBeZipped.Add(copyPath + "\\" + fileName);
                            }
                        }

                    }

                    if (fileNamesToBeZipped.Count > 0)
                    {
                        // An empty configured path means the zip goes into the Documents folder
                        // beside the copies.
                        if (ZippedPath == "")
                        {
                            ZippedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        }
                        if (!Directory.Exists(ZippedPath + "\\"))
                        {
                            Directory.CreateDirectory(ZippedPath + "\\");
                        }
                        // An existing zip with the same name is deleted first, so this run's zip
                        // replaces it.
                        if (File.Exists(ZippedPath + "\\" + zipFileName))
                        {
                            File.Delete(ZippedPath + "\\" + zipFileName);
                        }
                        ZipUtils.CreateZipFile(ZippedPath + "\\" + zipFileName, fileNamesToBeZipped, "");


                        // The copies are deleted only after the zip has been created. If
                        // CreateZipFile throws, they stay in the Documents folder.
                        foreach (string filename in fileNamesToBeZipped)
                        {
                            if (File.Exists(filename))
                            {
                                File.Delete(filename);
                            }
                        }

                        // The format receives the zip file name first and then the folder.
                        displayMessage = string.Format(ZippingProcessRuntime.ZIP_SUCCESSFULLY_CREATED, zipFileName, ZippedPath);
                        return true;
                    }
                    else
                    {
                        // The log folder exists, but no file in it was written today.
                        displayMessage = ZippingProcessRuntime.LOGS_NOT_FOUND;
                        return false;
                    }
                }
                else
                {
                    // No FileAppender was found, or looking up its folder failed.
                    displayMessage = ZippingProcessRuntime.LOGS_NOT_FOUND;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                // zipFileName already includes the date suffix if the failure came after that
                // step.
                displayMessage = string.Format(ZippingProcessRuntime.ZIP_CREATION_FAILED, zipFileName, ZippedPath);
                return false;
            }
        }

    }
    /// <summary>
    /// Data holder that pairs a format value of any enum type with a display description and the
    /// file extensions that go with it.
    /// </summary>
    public class SavingFileFormat
    {
        public Enum FileFormat { get; set; }
        public string Description { get; set; }
        public List<string> Extensions { get; set; }

    }
}
