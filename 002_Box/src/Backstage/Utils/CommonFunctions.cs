/*
 * Static helpers for a PowerPoint add-in. They look up embedded and localized resources, read and
 * change the active presentation through the shared COM Application object (name, extension, saved
 * state, save, open, merge, alerts), and build two lazy caches: a list of save formats and an icon
 * list keyed by file extension. They also read settings from the add-in's registry key with
 * defaults and range checks, and keep a per-product closed-successfully flag in the current user's
 * hive. Most presentation helpers need an open presentation and let COM errors propagate, while
 * the name and alert helpers catch them and fall back to empty values. GetString resets the thread
 * UI culture before every lookup, so localized text follows PowerPoint's UI language.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Box.GlobalLibrary;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Microsoft.Win32;
using Globals = Box.PowerPoint.AddIn.Globals;
using PpSaveAsFileType = Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType;

namespace Box.Backstage.Utils
{
    /// <summary>
    /// Has only static members; its shared state is the two caches below, each filled on first use
    /// and reused for the life of the process.
    /// </summary>
    public class CommonFunctions
    {
        /// <summary>
        /// Prefix of the per-product value name in the current user's hive; product "PowerPoint"
        /// gives the value name "ClosedSuccessfullyPowerPoint", and both the writer and the reader
        /// build the name the same way.
        /// </summary>
        private static readonly string closedSuccessfullyFlagKeyName = "ClosedSuccessfully";

        /// <summary>
        /// Null until SupportedDocumentType first runs. The localized descriptions are captured at
        /// that moment, so a later change of UI language is not reflected in the cached entries.
        /// </summary>
        private static List<SavingFileFormat> _saveFormats;

        /// <summary>
        /// Null until GetImageList first runs; after that the same ImageList instance is handed to
        /// every caller.
        /// </summary>
        private static ImageList _imageListSmall;

        /// <summary>
        /// Reads a non-string resource from the add-in's resource manager; a missing key gives null
        /// from ResourceManager, and any thrown exception is logged with the key and also yields
        /// null.
        /// </summary>
        public static object GetObject(string key)
        {
            object result = null;
            try
            {
                // Callers cast the result with "as", so a missing or wrongly typed resource turns
                // into null rather than an exception.
                result = Box.PowerPoint.AddIn.Properties.Resources.ResourceManager.GetObject(key);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(1), key));
                return result;
            }
            return result;
        }

        /// <summary>
        /// Returns a localized string for the key in the UI language of the host application, or
        /// whatever ResourceManager gives back (null for an unknown key).
        /// </summary>
        public static string GetString(string key)
        {
            // Runs before every lookup because ResourceManager picks the satellite culture from
            // the current thread's UI culture, and this call may run on different threads.
            SetThreadCulture();

            string result = string.Empty;
            try
            {
                // If this throws, the empty string set above is returned instead of null, and the
                // zero-width tag below is not applied.
                result = Box.PowerPoint.AddIn.Localization.Resources.ResourceManager.GetString(key);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(1), key));
                return result;
            }
            //Appended 2 zero width characters to the resource string as a tag
            //To identify it during internationlisation testing as a resource string
            if (result != null && result.Length <= 2)
            {
                // Strings of up to two characters get two zero-width spaces, e.g. "OK" becomes
                // four characters; the visible text is unchanged but Length and string equality
                // against literals differ.
                result += "\u200B\u200B";
            }

            return result;
        }

        /// <summary>
        /// Unlike the public wrappers, this lets COM exceptions escape; FullDocumentName and
        /// IsADocumentOpen catch them and map them to empty or false.
        /// </summary>
        private static string GetFullDocumentName()
        {
            var fileName = string.Empty;
            var app = Globals.ThisAddIn.Application;
            // ActivePresentation fails when nothing is open, so the count check turns that case
            // into an empty name instead of an exception.
            if (app.Presentations.Count > 0)
            {
                // FullName includes the folder for a saved file; DocumentHasNeverBeenSaved relies
                // on an unsaved presentation's FullName having no directory part.
                fileName = app.ActivePresentation.FullName;
            }
            return fileName;
        }

        /// <summary>
        /// Wraps GetFullDocumentName; on an exception it returns the empty string without logging,
        /// and only a successful read is logged at debug level.
        /// </summary>
        public static string FullDocumentName()
        {
            var fileName = string.Empty;
            try
            {
                fileName = GetFullDocumentName();
            }
            catch (Exception)
            {
                return fileName;
            }
            Logging.LogDebug("FullDocumentName returning: {0}", fileName);
            return fileName;
        }

        /// <summary>
        /// Same pattern as FullDocumentName but returns only the file name without folder, and logs
        /// any exception before returning empty.
        /// </summary>
        public static string DocumentName()
        {
            var fileName = string.Empty;
            try
            {
                var app = Globals.ThisAddIn.Application;
                fileName = app.Presentations.Count > 0 ? app.ActivePresentation.Name : string.Empty;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                return fileName;
            }
            return fileName;
        }

        /// <summary>
        /// No guard here: with no active presentation, or a path PowerPoint cannot merge, the COM
        /// exception reaches the caller.
        /// </summary>
        public static void Merge(String fullPath)
        {
            Globals.ThisAddIn.Application.ActivePresentation.Merge(fullPath);
        }

        /// <summary>
        /// The extension comes from the name, e.g. "Deck.v2.pptx" gives "pptx", and a name without
        /// a dot such as "Presentation1" gives an empty string.
        /// </summary>
        public static string DocumentExtension()
        {
            return GetFileExtension(DocumentName());
        }

        /// <summary>
        /// Path.GetDirectoryName of "C:\Docs\a.pptx" is "C:\Docs", so this is false; a bare name
        /// like "Presentation1" has no directory, so this is true.
        /// </summary>
        public static bool DocumentHasNeverBeenSaved()
        {
            return String.IsNullOrEmpty(Path.GetDirectoryName(FullDocumentName()));
        }

        /// <summary>
        /// Switches PowerPoint to ppAlertsNone so it shows no prompts until TurnOnAlerts sets
        /// ppAlertsAll again; a failure to set it is swallowed so the caller's flow continues.
        /// </summary>
        public static void TurnOffAlerts()
        {
            try
            {
                Globals.ThisAddIn.Application.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;
            }
            catch
            {
                // Ignore exceptions
            }
        }

        public static void TurnOnAlerts()
        {
            try
            {
                Globals.ThisAddIn.Application.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsAll;
            }
            catch
            {
                // Ignore exceptions.
            }
        }

        /// <summary>
        /// Saves in place with the current name and format; exceptions are left to the caller.
        /// </summary>
        public static void Save()
        {
            Globals.ThisAddIn.Application.ActivePresentation.Save();
        }

        /// <summary>
        /// Empty for a presentation that was never saved, otherwise the extension of its current
        /// name, e.g. "pptx".
        /// </summary>
        public static string GetExtension()
        {
            var extension = DocumentHasNeverBeenSaved() ? string.Empty : DocumentExtension();
            Logging.LogDebug("extension={0}", extension);
            return extension;
        }

        /// <summary>
        /// Like GetExtension, but a never-saved presentation gets the default extension, so the
        /// result is never empty on that path.
        /// </summary>
        public static string GetValidExtension()
        {
            var extension = DocumentHasNeverBeenSaved() ? GetDefaultExtension() : DocumentExtension();
            Logging.LogDebug("extension={0}", extension);
            return extension;
        }

        /// <summary>
        /// Starts from the keys of the allowed-extensions table and adds the current document's
        /// extension if it is not already there; the HashSet keeps each extension once.
        /// </summary>
        public static HashSet<string> GetValidExtensions()
        {
            var extensions = new HashSet<string>();

            foreach (string key in Constants.AllowedExtensions.Keys)
            {
                extensions.Add(key);
            }

            if (!extensions.Contains(GetValidExtension()))
            {
                // GetValidExtension is evaluated again here, which repeats the COM reads done for
                // the Contains check.
                extensions.Add(GetValidExtension());
            }

            return extensions;
        }

        /// <summary>
        /// The format argument is unboxed straight to PpSaveAsFileType, so it must hold that enum
        /// or a boxed value of its underlying type; anything else throws InvalidCastException. The
        /// third argument is the font-embedding flag of Presentation.SaveAs.
        /// </summary>
        public static void SaveAs(string savePath, object saveFileFormat)
        {
            Globals.ThisAddIn.Application.ActivePresentation.SaveAs(savePath, (PpSaveAsFileType)saveFileFormat, MsoTriState.msoTriStateMixed);
        }

        public static string GetFileNameWithExtension(string name)
        {
            // "Report" becomes "Report.pptx", "Deck.pptx" is returned unchanged, and a name whose
            // extension is not on the version's list, such as "notes.txt", gets ".pptx" appended
            // after it.
            return IsSupportedDocumentType(name) ? name : (name + "." + GetDefaultExtension());
        }

        /// <summary>
        /// Returns the cached list of fourteen save formats, each pairing a PpSaveAsFileType with a
        /// localized description and its extensions; the list is built only once and the caller
        /// gets the shared instance, so changes to it affect later callers.
        /// </summary>
        public static List<SavingFileFormat> SupportedDocumentType()
        {
            var backCompatible = AppVersion().Equals("14.0");

            if (_saveFormats == null)
            {
                _saveFormats = new List<SavingFileFormat>();
                // Entries are added in a fixed order and the list is returned in that order.
                var ppa2 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLPresentation,
                    Description = GetString("PowerPointExtensionPresentation"),
                    Extensions = new List<string> { "pptx" }
                };
                _saveFormats.Add(ppa2);
                var ppa3 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLPresentationMacroEnabled,
                    Description = GetString("PowerPointExtensionMacroEnabled"),
                    Extensions = new List<string> { "pptm" }
                };
                _saveFormats.Add(ppa3);
                var ppa = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsPresentation,
                    Description = GetString("PowerPointExtensionFormat"),
                    Extensions = new List<string> { "ppt" }
                };
                _saveFormats.Add(ppa);
                var ppa4 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLTemplate,
                    Description = GetString("PowerPointExtensionXMLTemplate"),
                    Extensions = new List<string> { "potx" }
                };
                _saveFormats.Add(ppa4);
                var ppa5 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLTemplateMacroEnabled,
                    Description = GetString("PowerPointExtensionMacroEnabledTemplate"),
                    Extensions = new List<string> { "potm" }
                };
                _saveFormats.Add(ppa5);
                var ppa6 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsTemplate,
                    Description = GetString("PowerPointExtensionFormatTemplate"),
                    Extensions = new List<string> { "pot" }
                };
                _saveFormats.Add(ppa6);
                var ppa7 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLShow,
                    Description = GetString("PowerPointExtensionShow"),
                    Extensions = new List<string> { "ppsx" }
                };
                _saveFormats.Add(ppa7);
                var ppa8 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLShowMacroEnabled,
                    Description = GetString("PowerPointExtensionMacroEnabledShow"),
                    Extensions = new List<string> { "ppsm" }
                };
                _saveFormats.Add(ppa8);
                var ppa9 = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsShow,
                    Description = GetString("PowerPointExtensionFormatShow"),
                    Extensions = new List<string> { "pps" }
                };
                _saveFormats.Add(ppa9);
                var ppaa = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenXMLAddin,
                    Description = GetString("PowerPointExtensionAddin"),
                    Extensions = new List<string> { "ppam" }
                };
                _saveFormats.Add(ppaa);
                var ppab = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsAddIn,
                    Description = GetString("PowerPointExtensionFormatAddin"),
                    Extensions = new List<string> { "ppa" }
                };
                _saveFormats.Add(ppab);
                var ppac = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsXMLPresentation,
                    Description = GetString("PowerPointExtensionXMLPresentation"),
                    Extensions = new List<string> { "xml" }
                };
                _saveFormats.Add(ppac);
                // The strict Open XML format also uses "pptx", so matching by extension finds two
                // entries; the regular Open XML entry comes first in the list.
                var ppad = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsStrictOpenXMLPresentation,
                    Description = GetString("PowerPointExtensionStrictPresentation"),
                    Extensions = new List<string> { "pptx" }
                };
                _saveFormats.Add(ppad);
                var ppae = new SavingFileFormat
                {
                    FileFormat = PpSaveAsFileType.ppSaveAsOpenDocumentPresentation,
                    Description = GetString("PowerPointExtensionOpenDocument"),
                    Extensions = new List<string> { "odp" }
                };
                _saveFormats.Add(ppae);
            }
            return _saveFormats;
        }

        /// <summary>
        /// Version "14.0" (PowerPoint 2010) is checked against the 2010 extension list, and any
        /// other version string against the 2013 list; the file extension is lowercased before the
        /// lookup.
        /// </summary>
        public static bool IsSupportedDocumentType(string name)
        {
            var extFile = GetFileExtension(name).ToLowerInvariant();
            return AppVersion().Equals("14.0")
                             ? Constants.Ppt2010Extenstions.Contains(extFile)
                             : Constants.Ppt2013Extenstions.Contains(extFile);
        }

        /// <summary>
        /// True when the name's lowercased extension equals one of the format's extensions, e.g.
        /// "A.PPTX" matches the "pptx" format. The comparison is ordinal, so the format's own
        /// extensions must be stored in lowercase.
        /// </summary>
        public static bool IsSupportedFileFormat(SavingFileFormat savingFormat, string name)
        {
            var extFile = GetFileExtension(name).ToLowerInvariant();
            decimal compatible = savingFormat.Extensions.Where(ext => ext.Equals(extFile)).Count();
            return compatible > 0;
        }

        /// <summary>
        /// Splits on every dot and returns the last piece in lowercase: "archive.tar.gz" gives
        /// "gz", "README" gives "", "name." gives "". A dot in a folder name leaks through, e.g.
        /// "C:\my.dir\file" gives "dir\file". A null name throws.
        /// </summary>
        public static string GetFileExtension(string name)
        {
            var splitedName = name.Split('.');
            if (splitedName.Length <= 1)
            {
                return string.Empty;
            }
            return splitedName[splitedName.Length - 1].ToLower();
        }

        public static void OpenFile(string fullName)
        {
            // The flags are ReadOnly false, Untitled false, WithWindow true, so the file opens
            // editable under its own name in a visible window.
            Globals.ThisAddIn.Application.Presentations.Open(fullName, MsoTriState.msoFalse, MsoTriState.msoFalse,
                                                             MsoTriState.msoTrue);
        }

        /// <summary>
        /// Only msoTrue counts as saved; any other tri-state value reads as unsaved.
        /// </summary>
        public static bool IsDocumentSaved()
        {
            return Globals.ThisAddIn.Application.ActivePresentation.Saved == MsoTriState.msoTrue;
        }

        /// <summary>
        /// Clearing Saved makes PowerPoint treat the presentation as modified, so closing it
        /// prompts to save; SetDocumentAsSaved below does the opposite and suppresses that prompt.
        /// </summary>
        public static void SetDocumentAsUnsaved()
        {
            Globals.ThisAddIn.Application.ActivePresentation.Saved = MsoTriState.msoFalse;
        }

        public static void SetDocumentAsSaved()
        {
            Globals.ThisAddIn.Application.ActivePresentation.Saved = MsoTriState.msoTrue;
        }

        /// <summary>
        /// Does nothing when no handler is attached. The event args are passed as null, so handlers
        /// must not dereference their second parameter.
        /// </summary>
        public static void FireEvent(object obj, EventHandler eventHandler)
        {
            if (eventHandler != null)
            {
                eventHandler(obj, null);
            }
        }

        /// <summary>
        /// Version string reported by the host, e.g. "14.0" or "16.0"; the version checks in this
        /// class compare it as an exact string.
        /// </summary>
        public static string AppVersion()
        {
            return Globals.ThisAddIn.Application.Version;
        }

        public static string AppName()
        {
            return "PowerPoint";
        }

        public static bool IsADocumentOpen()
        {
            try
            {
                // Reading the active presentation throws when the COM application is not
                // reachable. An empty name means no presentation is open.
                if (string.IsNullOrEmpty(GetFullDocumentName())) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The working value starts empty, so the whitespace check always takes the fallback and
        /// the method returns "pptx", logging the value before and after.
        /// </summary>
        public static string GetDefaultExtension()
        {
            var extension = string.Empty;
            Logging.LogDebug("extension={0}", extension);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = "pptx";
            }
            Logging.LogDebug("returning extension = {0}", extension);
            return extension;
        }

        //remove Invalid file name characters from a string
        //useful when calling invalid file characters directly to rename file
        public static string RemoveInvalidCharacters(string text)
        {
            // Every character that Windows forbids in a file name is replaced with an underscore,
            // then outer whitespace is trimmed, e.g. "Q1: plan?" becomes "Q1_ plan_". A null
            // argument throws.
            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                text = text.Replace(c, '_');
            }

            return text.Trim();
        }

        /// <summary>
        /// Hashes the file's contents and returns 40 uppercase hex characters with BitConverter's
        /// dashes removed.
        /// </summary>
        public static string GetSha1(string path)
        {
            // FileShare.ReadWrite lets the file be opened even while another process, such as
            // PowerPoint itself, holds it open for writing.
            using (var fostream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sha1 = new SHA1CryptoServiceProvider())
                    return BitConverter.ToString(sha1.ComputeHash(fostream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Checks presence only: any value under that name in the machine-wide settings key, even 0
        /// or an empty string, returns true.
        /// </summary>
        public static bool DoNotAddFooter()
        {
            var registrySettings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office");
            return registrySettings != null && registrySettings.GetValue("EmailFooterDisabled") != null;
        }

        /// <summary>
        /// Same presence-only check as DoNotAddFooter, against a different value name.
        /// </summary>
        public static bool OutlookPromptDisabled()
        {
            var registrySettings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office");
            return registrySettings != null && registrySettings.GetValue("OutlookPromptDisabled") != null;
        }

        /// <summary>
        /// A null ribbon is skipped. Invalidate makes Office re-query every ribbon callback;
        /// failures are logged rather than thrown so UI refreshes cannot break the caller.
        /// </summary>
        public static void InvalidateRibbon(IRibbonUI ribbon)
        {
            if (ribbon != null)
            {
                try
                {
                    ribbon.Invalidate();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "exception during invalidating the backstage", Logging.GetModuleAndMethodName(1));
                }
            }
        }

        public static void SetThreadCulture()
        {
            try
            {
                // The UI language comes back as a Windows LCID, e.g. 1033 gives en-US. Only the
                // calling thread is changed, and an LCID that CultureInfo rejects leaves the
                // culture as it was and is logged.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Globals.ThisAddIn.Application.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "exception during setting the thread culture.", Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Raises the semaphore's count by one. When it is already at its maximum, the
        /// SemaphoreFullException is swallowed, so extra calls have no effect.
        /// </summary>
        public static void ReleaseClosingDocumentSemaphore()
        {
            try
            {
                Globals.ThisAddIn.ClosingDocumentSemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
                // ignore exceptions, the semaphore might be full already.
            }
        }

        public static int Max(params int[] values)
        {
            // Max(3, 9, 4) gives 9; calling it with no arguments makes Enumerable.Max throw
            // InvalidOperationException.
            return values.Max();
        }

        public static Point PointBelow(Control control)
        {
            // Places a point 10 pixels below the control's bottom edge in its parent's
            // coordinates, e.g. a control at (20, 30) with height 25 gives (20, 65).
            return new Point(control.Location.X, control.Location.Y + control.Height + 10);
        }

        public static Point PointRightTo(Control control)
        {
            // Same idea horizontally: the point sits 10 pixels right of the control's right edge
            // at the same top, e.g. (20, 30) with width 100 gives (130, 30).
            return new Point(control.Location.X + control.Width + 10, control.Location.Y);
        }

        /// <summary>
        /// Each path is tried on its own, so a failure is logged and the loop goes on to the next
        /// one; File.Delete does not throw for a file that does not exist.
        /// </summary>
        internal static void DeleteFiles(params string[] path)
        {
            foreach (var file in path)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                }
            }
        }

        internal static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Deletes the folder and everything inside it; a missing folder or a locked file raises an
        /// exception, which is logged, and the delete may stop partway.
        /// </summary>
        internal static void DeleteFolder(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        internal static string GetTempFileName()
        {
            // Path.GetTempFileName creates an empty file on disk and returns its path, so the
            // caller owns the file and must delete it.
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Disposing the StreamReader also closes the passed stream, so the caller cannot reuse it.
        /// A read failure returns null, which differs from the empty string returned for an empty
        /// stream.
        /// </summary>
        internal static string ReadStream(Stream stream)
        {
            try
            {
                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                return null;
            }
        }

        /// <summary>
        /// Get image list where key is image name and value is image
        /// </summary>
        /// <returns></returns>
        public static ImageList GetImageList()
        {
            // Built on the first call only. Keys are lowercase file extensions plus two folder
            // keys, and each image comes from the resource named "_64_" followed by the key.
            if (_imageListSmall == null)
            {
                _imageListSmall = new ImageList
                                      {
                                          ImageSize = new Size(24, 28)//only small
                                      };

                _imageListSmall.Images.Add("3gp", GetObject("_64_3gp") as Image);
                _imageListSmall.Images.Add("3gpp", GetObject("_64_3gpp") as Image);
                _imageListSmall.Images.Add("aac", GetObject("_64_aac") as Image);
                _imageListSmall.Images.Add("ai", GetObject("_64_ai") as Image);
                _imageListSmall.Images.Add("aiff", GetObject("_64_aiff") as Image);
                _imageListSmall.Images.Add("asp", GetObject("_64_asp") as Image);
                _imageListSmall.Images.Add("aspx", GetObject("_64_aspx") as Image);
                _imageListSmall.Images.Add("avi", GetObject("_64_avi") as Image);
                _imageListSmall.Images.Add("bmp", GetObject("_64_bmp") as Image);
                _imageListSmall.Images.Add("c", GetObject("_64_c") as Image);
                _imageListSmall.Images.Add("cdr", GetObject("_64_cdr") as Image);
                _imageListSmall.Images.Add("cplusplus", GetObject("_64_cplusplus") as Image);
                _imageListSmall.Images.Add("css", GetObject("_64_css") as Image);
                _imageListSmall.Images.Add("csv", GetObject("_64_csv") as Image);
                _imageListSmall.Images.Add("db", GetObject("_64_db") as Image);
                _imageListSmall.Images.Add("doc", GetObject("_64_doc") as Image);
                _imageListSmall.Images.Add("docx", GetObject("_64_docx") as Image);
                _imageListSmall.Images.Add("dot", GetObject("_64_dot") as Image);
                _imageListSmall.Images.Add("dotx", GetObject("_64_dotx") as Image);
                _imageListSmall.Images.Add("dwf", GetObject("_64_dwf") as Image);
                _imageListSmall.Images.Add("eps", GetObject("_64_eps") as Image);
                _imageListSmall.Images.Add("fla", GetObject("_64_fla") as Image);
                _imageListSmall.Images.Add("flv", GetObject("_64_flv") as Image);
                _imageListSmall.Images.Add("fnt", GetObject("_64_fnt") as Image);
                _imageListSmall.Images.Add("fon", GetObject("_64_fon") as Image);
                _imageListSmall.Images.Add("gdoc", GetObject("_64_gdoc") as Image);
                _imageListSmall.Images.Add("gdraw", GetObject("_64_gdraw") as Image);
                _imageListSmall.Images.Add("gif", GetObject("_64_gif") as Image);
                _imageListSmall.Images.Add("gslide", GetObject("_64_gslide") as Image);
                _imageListSmall.Images.Add("htm", GetObject("_64_htm") as Image);
                _imageListSmall.Images.Add("html", GetObject("_64_html") as Image);
                _imageListSmall.Images.Add("indd", GetObject("_64_indd") as Image);
                _imageListSmall.Images.Add("java", GetObject("_64_java") as Image);
                _imageListSmall.Images.Add("jpeg", GetObject("_64_jpeg") as Image);
                _imageListSmall.Images.Add("jpg", GetObject("_64_jpg") as Image);
                _imageListSmall.Images.Add("js", GetObject("_64_js") as Image);
                _imageListSmall.Images.Add("jsp", GetObject("_64_jsp") as Image);
                _imageListSmall.Images.Add("key", GetObject("_64_key") as Image);
                _imageListSmall.Images.Add("m3u", GetObject("_64_m3u") as Image);
                _imageListSmall.Images.Add("m4a", GetObject("_64_m4a") as Image);
                _imageListSmall.Images.Add("m4v", GetObject("_64_m4v") as Image);
                _imageListSmall.Images.Add("md", GetObject("_64_md") as Image);
                _imageListSmall.Images.Add("mid", GetObject("_64_mid") as Image);
                _imageListSmall.Images.Add("midi", GetObject("_64_midi") as Image);
                _imageListSmall.Images.Add("mov", GetObject("_64_mov") as Image);
                _imageListSmall.Images.Add("mp3", GetObject("_64_mp3") as Image);
                _imageListSmall.Images.Add("mp4", GetObject("_64_mp4") as Image);
                _imageListSmall.Images.Add("mpeg", GetObject("_64_mpeg") as Image);
                _imageListSmall.Images.Add("mpg", GetObject("_64_mpg") as Image);
                _imageListSmall.Images.Add("numbers", GetObject("_64_numbers") as Image);
                _imageListSmall.Images.Add("odp", GetObject("_64_odp") as Image);
                _imageListSmall.Images.Add("ods", GetObject("_64_ods") as Image);
                _imageListSmall.Images.Add("odt", GetObject("_64_odt") as Image);
                _imageListSmall.Images.Add("otf", GetObject("_64_otf") as Image);
                _imageListSmall.Images.Add("otp", GetObject("_64_otp") as Image);
                _imageListSmall.Images.Add("ots", GetObject("_64_ots") as Image);
                _imageListSmall.Images.Add("ott", GetObject("_64_ott") as Image);
                _imageListSmall.Images.Add("pages", GetObject("_64_pages") as Image);
                _imageListSmall.Images.Add("pdd", GetObject("_64_pdd") as Image);
                _imageListSmall.Images.Add("pdf", GetObject("_64_pdf") as Image);
                _imageListSmall.Images.Add("php", GetObject("_64_php") as Image);
                _imageListSmall.Images.Add("png", GetObject("_64_png") as Image);
                _imageListSmall.Images.Add("pot", GetObject("_64_pot") as Image);
                _imageListSmall.Images.Add("potx", GetObject("_64_potx") as Image);
                _imageListSmall.Images.Add("ppt", GetObject("_64_ppt") as Image);
                _imageListSmall.Images.Add("pptx", GetObject("_64_pptx") as Image);
                _imageListSmall.Images.Add("ps", GetObject("_64_ps") as Image);
                _imageListSmall.Images.Add("psb", GetObject("_64_psb") as Image);
                _imageListSmall.Images.Add("qt", GetObject("_64_qt") as Image);
                _imageListSmall.Images.Add("ra", GetObject("_64_ra") as Image);
                _imageListSmall.Images.Add("ram", GetObject("_64_ram") as Image);
                _imageListSmall.Images.Add("rar", GetObject("_64_rar") as Image);
                _imageListSmall.Images.Add("raw", GetObject("_64_raw") as Image);
                _imageListSmall.Images.Add("rtf", GetObject("_64_rtf") as Image);
                _imageListSmall.Images.Add("scala", GetObject("_64_scala") as Image);
                _imageListSmall.Images.Add("sql", GetObject("_64_sql") as Image);
                _imageListSmall.Images.Add("svg", GetObject("_64_svg") as Image);
                _imageListSmall.Images.Add("tgz", GetObject("_64_tgz") as Image);
                _imageListSmall.Images.Add("tif", GetObject("_64_tif") as Image);
                _imageListSmall.Images.Add("tiff", GetObject("_64_tiff") as Image);
                _imageListSmall.Images.Add("ttf", GetObject("_64_ttf") as Image);
                _imageListSmall.Images.Add("txt", GetObject("_64_txt") as Image);
                _imageListSmall.Images.Add("tz", GetObject("_64_tz") as Image);
                _imageListSmall.Images.Add("vsd", GetObject("_64_vsd") as Image);
                _imageListSmall.Images.Add("wav", GetObject("_64_wav") as Image);
                _imageListSmall.Images.Add("webba", GetObject("_64_webba") as Image);
                _imageListSmall.Images.Add("wma", GetObject("_64_wma") as Image);
                _imageListSmall.Images.Add("wmv", GetObject("_64_wmv") as Image);
                _imageListSmall.Images.Add("wpd", GetObject("_64_wpd") as Image);
                _imageListSmall.Images.Add("wpl", GetObject("_64_wpl") as Image);
                _imageListSmall.Images.Add("zip", GetObject("_64_zip") as Image);
                _imageListSmall.Images.Add("xhtml", GetObject("_64_xhtml") as Image);
                _imageListSmall.Images.Add("xls", GetObject("_64_xls") as Image);
                _imageListSmall.Images.Add("xlsx", GetObject("_64_xlsx") as Image);
                _imageListSmall.Images.Add("xlt", GetObject("_64_xlt") as Image);
                _imageListSmall.Images.Add("xltx", GetObject("_64_xltx") as Image);
                _imageListSmall.Images.Add("xml", GetObject("_64_xml") as Image);
                _imageListSmall.Images.Add("xhtml", GetObject("_64_xhtml") as Image);
                // The folder keys use camel case while their resource names use underscores, so
                // callers must use these exact key strings.
                _imageListSmall.Images.Add("folderPrivate", GetObject("_64_folder_private") as Image);
                _imageListSmall.Images.Add("folderCollab", GetObject("_64_folder_collab") as Image);
            }
            return _imageListSmall;
        }

        /// <summary>
        /// Checks cache interval registry key
        /// </summary>
        /// <returns></returns>
        public static int CheckCacheIntervalMinutes()
        {
            string key = "CheckCacheIntervalMinutes";

            int result = Constants.CheckCacheIntervalMinutes; // default to 6 hours

            var registrySettings = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office"));

            if (registrySettings != null && registrySettings.GetValue(key) != null)
            {
                // On a parse failure TryParse writes 0 into result, overwriting the default, which
                // is why the else branch has to restore it.
                if (int.TryParse(registrySettings.GetValue(key).ToString(), out result))
                {
                    if ((result <= 0) || (result > Constants.CheckCacheIntervalMinutes))
                    {
                        Logging.LogInfo(string.Format("Found CheckCacheIntervalMinutes: {0} is gratter than default value using default value: {1}", result, Constants.CheckCacheIntervalMinutes));
                        result = Constants.CheckCacheIntervalMinutes;
                    }
                }
                else
                {
                    result = Constants.CheckCacheIntervalMinutes;
                }
            }

            Logging.Log(string.Format("{0}:{1}", key, result), Logging.LogLevel.Info);

            return result;
        }

        /// <summary>
        /// Gets set interval for flushing logging to preference system
        /// if empty or zero returning zero
        /// </summary>
        /// <returns></returns>
        public static int GetMetricsIntervalMinutes()
        {
            int result = 0;

            string key = "SendMetricsIntervalMinutes";

            var registrySettings = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office"));

            if (registrySettings != null)
            {
                object obj = registrySettings.GetValue(key);

                if (obj != null)
                {
                    // A failed parse sets result to 0, which matches the documented empty-or-zero
                    // return.
                    int.TryParse(obj.ToString(), out result);
                }
            }
            Logging.Log(string.Format("{0}:{1}", key, result), Logging.LogLevel.Info);

            return result;
        }

        /// <summary>
        /// Gets how long to wait before deleting cached preview files and thumbnails
        /// </summary>
        /// <returns></returns>
        public static double DaysToKeepFilesInCache()
        {
            string key = "DaysToKeepFilesInCache";

            double result = Constants.DaysToKeepFilesInCache; // default to 7 days

            var registrySettings = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office"));

            if (registrySettings != null && registrySettings.GetValue(key) != null)
            {
                // double.TryParse uses the current culture, so the decimal separator it accepts
                // depends on the thread culture in effect when this runs.
                if (double.TryParse(registrySettings.GetValue(key).ToString(), out result))
                {
                    if ((result < 0) || (result > Constants.DaysToKeepFilesInCache))
                    {
                        Logging.LogInfo(string.Format("Found DaysToKeepFilesInCache: {0} is gratter than default value using default value: {1}", result, Constants.DaysToKeepFilesInCache));
                        result = Constants.DaysToKeepFilesInCache;
                    }
                }
                else
                {
                    result = Constants.DaysToKeepFilesInCache;
                }
            }

            Logging.Log(string.Format("{0}:{1}", key, result), Logging.LogLevel.Info);

            return result;
        }

        /// <summary>
        /// Writes the flag as a DWORD, 1 for true and 0 for false, under the current user's hive.
        /// CreateSubKey creates the key if it is missing, and any failure is logged at info level
        /// instead of being thrown.
        /// </summary>
        public static void SetClosedSuccessfullyFlag(bool value, string product)
        {
            var settingKeyName = $"{closedSuccessfullyFlagKeyName}{product}";

            try
            {
                string subKey = System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office");

                Registry.CurrentUser.CreateSubKey(subKey).SetValue(settingKeyName, Convert.ToInt32(value), RegistryValueKind.DWord);

                Logging.Log(string.Format("ClosedSuccessfully Flag set to: {0}", value.ToString()), Logging.LogLevel.Verbose);
            }
            catch (Exception ex)
            {
                Logging.Log(string.Format("ClosedSuccessfully Flag failed to be set: {0}", ex.ToString()), Logging.LogLevel.Info);
            }
        }

        /// <summary>
        /// Reads the flag written by SetClosedSuccessfullyFlag for the same product: a stored 0
        /// returns true, a stored 1 returns false. A missing key or value, or any exception,
        /// returns false.
        /// </summary>
        public static bool AddInCrashedPreviously(string product)
        {
            var settingKeyName = $"{closedSuccessfullyFlagKeyName}{product}";

            try
            {
                bool result = false;

                string subKey = System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office");

                var registrySettings = Registry.CurrentUser.OpenSubKey(subKey);

                if (registrySettings != null && (registrySettings.GetValue(settingKeyName) != null))
                {
                    // Convert.ToBoolean maps any nonzero DWORD to true, so only an exact 0 counts
                    // as a crash.
                    result = !Convert.ToBoolean(registrySettings.GetValue(settingKeyName));
                }

                return result;
            }
            catch (Exception ex)
            {
                Logging.Log(string.Format("ClosedSuccessfully Flag read failed: {0}", ex.ToString()), Logging.LogLevel.Info);
                return false;
            }
        }

        /// <summary>
        /// Default values of registry keys will be false if the registry key is not set.
        /// Hence if when default false we don't enable the feature,
        /// (e.g. SharedLinkGettingStartedTooltip - can be enable shareable link before onboarding workflow)
        /// we need to explicitly add the registry and set its value to true
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool IsEnabledInRegistry(string key, bool defaultValue)
        {
            bool value;
            // The lookup goes only to the machine-wide key; when the helper reports that it has no
            // value, the caller's default is returned without any logging.
            if (!RegistryUtils.GetLocalMachineSubKeyValue(@"Software\Box\Box for Office", key, out value))
            {
                return defaultValue;
            }

            Logging.Log($"{key} is set in registry to {value}", Logging.LogLevel.Verbose);
            return value;
        }

        public static bool IsWebView2Enabled()
        {
            // Defaults to true, so the feature stays on unless the registry holds a value that
            // RegistryUtils reads as false.
            return IsEnabledInRegistry("LoginWithWebView2", true);
        }

        public static bool IsAllowSSOUsingOSPrimaryAccountEnabled()
        {
            // Also defaults to true when the value is absent; only a stored value that
            // RegistryUtils reads as false turns it off.
            return IsEnabledInRegistry("WebView2AllowSingleSignOnUsingOSPrimaryAccount", true);
        }
    }
}
