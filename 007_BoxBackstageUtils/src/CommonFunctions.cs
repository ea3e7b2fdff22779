/*
 * Gives the Word add-in one shared set of static helpers for the active document, localized
 * resources, file formats, local files, registry settings and simple control layout. Most document
 * helpers go through Globals.ThisAddIn.Application and act on ActiveDocument, so they expect Word
 * to have at least one open document. The exceptions are FullDocumentName, DocumentName and
 * IsADocumentOpen, which check first or catch the failure. Two lists are built on first use and
 * then kept for the life of the process: the save-format list in _saveFormats and the icon list in
 * _imageListSmall. Resource strings are looked up in Word's UI language, because GetString sets
 * the thread culture before every lookup. Registry readers take settings from one machine-wide key
 * and fall back to built-in defaults. The closed-successfully flag is written to and read from the
 * same path under the current user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Box.GlobalLibrary;
using Microsoft.Office.Core;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordDocuments = Microsoft.Office.Interop.Word.Documents;
using Globals = Box.Word.AddIn.Globals;

namespace Box.Backstage.Utils
{
    // Inside the namespace so that it is found before the add-in's namespace Box.Word.
    using Word = Microsoft.Office.Interop.Word;

    public class CommonFunctions
    {
        /// <summary>
        /// Prefix of the per-product registry value name; SetClosedSuccessfullyFlag and
        /// AddInCrashedPreviously both append the same product string, so both read and write one
        /// value.
        /// </summary>
        static string closedSuccessfullyFlagKeyName = "ClosedSuccessfully";
        /// <summary>
        /// Built once by SupportedDocumentType and returned as the same list on every later call.
        /// </summary>
        static List<SavingFileFormat> _saveFormats;

        /// <summary>
        /// Built once by GetImageList; every caller shares this one ImageList instance.
        /// </summary>
        static ImageList _imageListSmall = null;

        /// <summary>
        /// Looks up a non-string resource, such as an icon bitmap, from the add-in's resources.
        /// </summary>
        public static object GetObject(string key)
        {
            object value = null;
            try
            {
                value = Box.Word.AddIn.Properties.Resources.ResourceManager.GetObject(key);
            }
            catch (Exception e)
            {
                // A failed lookup is logged with the key and gives null, so callers must be ready
                // for null as well as a value of an unexpected type.
                Logging.LogException(e, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(), key));
                return value;
            }
            return value;
        }

        /// <summary>
        /// Returns the localized string for a key in Word's current UI language.
        /// </summary>
        public static string GetString(string key)
        {
            // Sets the culture on every call, so a change of Word's UI language is picked up by
            // the next lookup on this thread.
            SetThreadCulture();
            string value = string.Empty;
            try
            {
                value = Box.Word.AddIn.Localization.Resources.ResourceManager.GetString(key);
            }
            catch (Exception e)
            {
                // On an exception the result is the empty string; a key that is simply absent
                // gives null from ResourceManager.GetString instead.
                Logging.LogException(e, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(), key));
                return value;
            }
            // Strings of zero, one or two characters get two zero-width spaces added, so "OK"
            // becomes four characters that still look the same; null is returned unchanged.
            if (value != null && value.Length <= 2)
                value += "\u200B\u200B";
            return value;
        }

        /// <summary>
        /// Throws if Word's object model fails; callers that must not throw use FullDocumentName or
        /// IsADocumentOpen.
        /// </summary>
        static string GetFullDocumentName()
        {
            WordApplication application = Globals.ThisAddIn.Application;
            // ActiveDocument would throw when nothing is open, so an empty count gives the empty
            // string instead.
            if (application.Documents.Count <= 0) return string.Empty;
            // FullName includes the folder once the document has been saved; an unsaved document
            // has only a bare name such as "Document1".
            return application.ActiveDocument.FullName;
        }

        /// <summary>
        /// Same value as GetFullDocumentName, but any exception gives the empty string and nothing
        /// is logged.
        /// </summary>
        public static string FullDocumentName()
        {
            var result = string.Empty;
            try
            {
                result = GetFullDocumentName();
            }
            catch (Exception)
            {
                return result;
            }
            Logging.LogDebug("FullDocumentName returning: {0}", result);
            return result;
        }

        /// <summary>
        /// Returns the file name without its folder, for example "Report.docx", or the empty string
        /// when no document is open or Word throws.
        /// </summary>
        public static string DocumentName()
        {
            var documentName = string.Empty;
            try
            {
                WordApplication application = Globals.ThisAddIn.Application;
                documentName = application.Documents.Count > 0 ? application.ActiveDocument.Name : string.Empty;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                return documentName;
            }
            return documentName;
        }

        /// <summary>
        /// Merges the file at fullPath into the active document; it needs an open document.
        /// </summary>
        public static void Merge(string fullPath)
        {
            WordDocument activeDocument = Globals.ThisAddIn.Application.ActiveDocument;
            // wdMergeTargetCurrent puts the merged result into the active document itself; the
            // remaining optional COM arguments are passed as Type.Missing so Word uses its
            // defaults.
            object mergeTarget = Word.WdMergeTarget.wdMergeTargetCurrent;
            object missing1 = System.Type.Missing;
            object missing2 = System.Type.Missing;
            object missing3 = System.Type.Missing;
            activeDocument.Merge(fullPath, ref mergeTarget, ref missing1, ref missing2, ref missing3);
        }


        /// <summary>
        /// Extension of the active document's name, lowercased, or the empty string if the name has
        /// no dot.
        /// </summary>
        public static string DocumentExtension()
        {
            return CommonFunctions.GetFileExtension(CommonFunctions.DocumentName());
        }

        /// <summary>
        /// Depends on a saved document's FullName having a folder part, for example
        /// "C:\Docs\Report.docx", while an unsaved one such as "Document1" has none.
        /// </summary>
        public static bool DocumentHasNeverBeenSaved()
        {
            return string.IsNullOrEmpty(Path.GetDirectoryName(CommonFunctions.FullDocumentName()));
        }

        /// <summary>
        /// Errors are swallowed, so the call does nothing when Word cannot be reached.
        /// </summary>
        public static void TurnOffAlerts()
        {
            try
            {
                WordApplication application = Globals.ThisAddIn.Application;
                // With wdAlertsNone Word shows no prompts or alert boxes until TurnOnAlerts runs.
                application.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets message-box alerts rather than restoring whatever level was there before
        /// TurnOffAlerts.
        /// </summary>
        public static void TurnOnAlerts()
        {
            try
            {
                WordApplication application = Globals.ThisAddIn.Application;
                application.DisplayAlerts = Word.WdAlertLevel.wdAlertsMessageBox;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the active document to its current path; it throws when no document is open.
        /// </summary>
        public static void Save()
        {
            WordApplication application = Globals.ThisAddIn.Application;
            application.ActiveDocument.Save();
        }

        /// <summary>
        /// Empty string for a document that was never saved, so callers can tell "no file yet"
        /// apart from a real extension.
        /// </summary>
        public static string GetExtension()
        {
            var extension = DocumentHasNeverBeenSaved() ? string.Empty : DocumentExtension();
            Logging.LogDebug("extension={0}", extension);
            return extension;
        }

        /// <summary>
        /// Like GetExtension, but an unsaved document gets Word's default save extension, so the
        /// result is never the empty string for that case.
        /// </summary>
        public static string GetValidExtension()
        {
            var extension = DocumentHasNeverBeenSaved() ? GetDefaultExtension() : DocumentExtension();
            Logging.LogDebug("extension={0}", extension);
            return extension;
        }

        /// <summary>
        /// Merges the keys of Constants.AllowedExtensions with the current document's valid
        /// extension, so the active document's own type is always accepted.
        /// </summary>
        public static HashSet<string> GetValidExtensions()
        {
            var extensions = new HashSet<string>();
            foreach (var key in Constants.AllowedExtensions.Keys)
            {
                extensions.Add(key);
            }
            var valid = GetValidExtension();
            if (!extensions.Contains(valid))
            {
                extensions.Add(valid);
            }
            return extensions;
        }

        /// <summary>
        /// Saves the active document under savePath in the format given by saveFileFormat, such as
        /// a WdSaveFormat taken from a SavingFileFormat entry.
        /// </summary>
        public static void SaveAs(string savePath, object saveFileFormat)
        {
            WordDocument activeDocument = Globals.ThisAddIn.Application.ActiveDocument;
            // Word's COM SaveAs takes every argument by ref as object, so each value needs its own
            // local variable.
            object fileName = savePath;
            object fileFormat = saveFileFormat;
            object missing1 = System.Type.Missing;
            object missing2 = System.Type.Missing;
            // Optional arguments left as Type.Missing take Word's defaults, including the
            // recent-files and read-only-recommended settings.
            object addToRecentFiles = System.Type.Missing;
            object missing3 = System.Type.Missing;
            object readOnlyRecommended = System.Type.Missing;
            object missing4 = System.Type.Missing;
            object missing5 = System.Type.Missing;
            object missing6 = System.Type.Missing;
            object missing7 = System.Type.Missing;
            object missing8 = System.Type.Missing;
            object missing9 = System.Type.Missing;
            object missing10 = System.Type.Missing;
            object missing11 = System.Type.Missing;
            object missing12 = System.Type.Missing;
            activeDocument.SaveAs(ref fileName, ref fileFormat, ref missing1, ref missing2, ref addToRecentFiles, ref missing3, ref readOnlyRecommended, ref missing4, ref missing5, ref missing6, ref missing7, ref missing8, ref missing9, ref missing10, ref missing11, ref missing12);
        }

        /// <summary>
        /// Adds the default extension only when the name's extension is not supported by this Word
        /// version. With a default of "docx", "Report" becomes "Report.docx" and "notes.abc"
        /// becomes "notes.abc.docx", while "Report.doc" is kept as it is.
        /// </summary>
        public static string GetFileNameWithExtension(string name)
        {
            return CommonFunctions.IsSupportedDocumentType(name) ? name : string.Format("{0}.{1}", name, CommonFunctions.GetDefaultExtension());
        }

        /// <summary>
        /// Builds, on first call only, the list of save formats offered to the user, in this order,
        /// each with a localized description and its file extensions.
        /// </summary>
        public static List<SavingFileFormat> SupportedDocumentType()
        {
            // Descriptions are read once, so they stay in the UI language that was active at the
            // first call.
            if (_saveFormats == null)
            {
                _saveFormats = new List<SavingFileFormat>();
                SavingFileFormat word = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatXMLDocument,
                    Description = CommonFunctions.GetString("WordExtensionWordDocument"),
                    Extensions = new List<string>() { "docx" }
                };
                _saveFormats.Add(word);
                SavingFileFormat wordMacroEnabled = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatXMLDocumentMacroEnabled,
                    Description = CommonFunctions.GetString("WordExtensionDocumentMacroEnabled"),
                    Extensions = new List<string>() { "docm" }
                };
                _saveFormats.Add(wordMacroEnabled);
                SavingFileFormat wordDocument = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatDocument,
                    Description = CommonFunctions.GetString("WordExtensionFormatDocument"),
                    Extensions = new List<string>() { "doc" }
                };
                _saveFormats.Add(wordDocument);
                SavingFileFormat wordTemplate = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatXMLTemplate,
                    Description = CommonFunctions.GetString("WordExtensionXMLTemplate"),
                    Extensions = new List<string>() { "dotx" }
                };
                _saveFormats.Add(wordTemplate);
                SavingFileFormat wordTemplateMacroEnable = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatXMLTemplateMacroEnabled,
                    Description = CommonFunctions.GetString("WordExtensionXMLMacroEnableTemplate"),
                    Extensions = new List<string>() { "dotm" }
                };
                _saveFormats.Add(wordTemplateMacroEnable);
                SavingFileFormat wordTemplateMacro = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatTemplate,
                    Description = CommonFunctions.GetString("WordExtensionTemplate"),
                    Extensions = new List<string>() { "dot" }
                };
                _saveFormats.Add(wordTemplateMacro);
                SavingFileFormat wordWebArchive = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatWebArchive,
                    Description = CommonFunctions.GetString("WordExtensionWebArchive"),
                    Extensions = new List<string>() { "mht", "mhtml" }
                };
                // Some extensions are shared: "htm" and "html" go with both HTML formats, "xml"
                // with both XML formats and "docx" with both the standard and the strict format,
                // so an extension alone may match several entries.
                _saveFormats.Add(wordWebArchive);
                SavingFileFormat wordHtml = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatHTML,
                    Description = CommonFunctions.GetString("WordExtensionFormatHTML"),
                    Extensions = new List<string>() { "htm", "html" }
                };
                _saveFormats.Add(wordHtml);
                SavingFileFormat wordFilteredHTML = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatFilteredHTML,
                    Description = CommonFunctions.GetString("WordExtensionFilteredHTML"),
                    Extensions = new List<string>() { "htm", "html" }
                };
                _saveFormats.Add(wordFilteredHTML);
                SavingFileFormat wordRTF = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatRTF,
                    Description = CommonFunctions.GetString("WordExtensionRTF"),
                    Extensions = new List<string>() { "rtf" }
                };
                _saveFormats.Add(wordRTF);
                SavingFileFormat wordTxt = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatText,
                    Description = CommonFunctions.GetString("WordExtensionText"),
                    Extensions = new List<string>() { "txt" }
                };
                _saveFormats.Add(wordTxt);
                SavingFileFormat wordFlatXML = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatFlatXML,
                    Description = CommonFunctions.GetString("WordExtensionFlatXML"),
                    Extensions = new List<string>() { "xml" }
                };
                _saveFormats.Add(wordFlatXML);
                SavingFileFormat wordXML = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatXML,
                    Description = CommonFunctions.GetString("WordExtensionXML"),
                    Extensions = new List<string>() { "xml" }
                };
                _saveFormats.Add(wordXML);
                SavingFileFormat wordStricOpen = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatStrictOpenXMLDocument,
                    Description = CommonFunctions.GetString("WordExtensioStrictOpenXML"),
                    Extensions = new List<string>() { "docx" }
                };
                _saveFormats.Add(wordStricOpen);
                SavingFileFormat wordOpenDocumentText = new SavingFileFormat
                {
                    FileFormat = Word.WdSaveFormat.wdFormatOpenDocumentText,
                    Description = CommonFunctions.GetString("WordExtensionOpenDocument"),
                    Extensions = new List<string>() { "odt" }
                };
                _saveFormats.Add(wordOpenDocumentText);
            }
            return _saveFormats;
        }

        /// <summary>
        /// Checks the extension against the Word 2010 list when the version is "14.0" and against
        /// the Word 2013 list for any other version.
        /// </summary>
        public static bool IsSupportedDocumentType(string name)
        {
            var extFile = GetFileExtension(name).ToLowerInvariant();
            return (AppVersion().Equals("14.0") ? Constants.Word2010Extenstions : Constants.Word2013Extenstions).Contains(extFile);
        }

        /// <summary>
        /// True when the format's extension list holds the name's extension. For example,
        /// "page.HTML" gives "html", which matches both HTML entries.
        /// </summary>
        public static bool IsSupportedFileFormat(SavingFileFormat savingFormat, string name)
        {
            var extFile = GetFileExtension(name).ToLowerInvariant();
            // Counts the matches and tests that the count is above zero.
            return decimal.Compare(savingFormat.Extensions.Where(ext => ext.Equals(extFile)).Count(), decimal.Zero) > 0;
        }

        /// <summary>
        /// Takes the text after the last dot, lowercased: "report.final.DOCX" gives "docx", ".docx"
        /// gives "docx", and "README" gives the empty string.
        /// </summary>
        public static string GetFileExtension(string name)
        {
            var fileParts = name.Split('.');
            if (fileParts.Length <= 1) return string.Empty;
            return fileParts[fileParts.Length - 1].ToLower();
        }

        /// <summary>
        /// Opens the file in Word with every optional Documents.Open argument left as Type.Missing,
        /// so Word's defaults apply, including conversion prompts and read-only mode.
        /// </summary>
        public static void OpenFile(string fullName)
        {
            WordDocuments documents = Globals.ThisAddIn.Application.Documents;
            object fileName = fullName;
            object confirmConversions = System.Type.Missing;
            object readOnly = System.Type.Missing;
            object addToRecentFiles = System.Type.Missing;
            object passwordDocument = System.Type.Missing;
            object passwordTemplate = System.Type.Missing;
            object revert = System.Type.Missing;
            object writePasswordDocument = System.Type.Missing;
            object writePasswordTemplate = System.Type.Missing;
            object format = System.Type.Missing;
            object encoding = System.Type.Missing;
            object visible = System.Type.Missing;
            object openAndRepair = System.Type.Missing;
            object documentDirection = System.Type.Missing;
            object noEncodingDialog = System.Type.Missing;
            object xmlTransform = System.Type.Missing;
            documents.Open(ref fileName, ref confirmConversions, ref readOnly, ref addToRecentFiles, ref passwordDocument, ref passwordTemplate, ref revert, ref writePasswordDocument, ref writePasswordTemplate, ref format, ref encoding, ref visible, ref openAndRepair, ref documentDirection, ref noEncodingDialog, ref xmlTransform);
        }

        /// <summary>
        /// Reflects Word's own Saved flag: true when the active document has no unsaved changes.
        /// </summary>
        public static bool IsDocumentSaved()
        {
            WordApplication application = Globals.ThisAddIn.Application;
            return application.ActiveDocument.Saved;
        }

        /// <summary>
        /// Clearing Saved makes Word treat the document as changed, so it will ask to save on
        /// close.
        /// </summary>
        public static void SetDocumentAsUnsaved()
        {
            WordApplication application = Globals.ThisAddIn.Application;
            application.ActiveDocument.Saved = false;
        }
        /// <summary>
        /// Setting Saved marks the document as unchanged, so Word will not ask to save it on close.
        /// </summary>
        public static void SetDocumentAsSaved()
        {
            WordApplication application = Globals.ThisAddIn.Application;
            application.ActiveDocument.Saved = true;
        }

        /// <summary>
        /// Copies the delegate to a local before testing it, so the null check and the call use the
        /// same value. Handlers receive obj as sender and null as the event arguments.
        /// </summary>
        public static void FireEvent(object obj, EventHandler eventHandler)
        {
            EventHandler handler = eventHandler;
            if (handler != null)
                handler(obj, null);
        }

        /// <summary>
        /// Word's version string; IsSupportedDocumentType compares it to "14.0" to pick the
        /// extension list.
        /// </summary>
        public static string AppVersion()
        {
            return Globals.ThisAddIn.Application.Version;
        }

        public static string AppName()
        {
            return "Word";
        }

        public static bool IsADocumentOpen()
        {
            try
            {
                // Returns false when reading the name throws or the name is empty because no
                // document is open.
                if (string.IsNullOrEmpty(CommonFunctions.GetFullDocumentName())) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Word's DefaultSaveFormat is blank when the default is the standard document format, so a
        /// blank or whitespace value becomes "docx".
        /// </summary>
        public static string GetDefaultExtension()
        {
            var extension = string.Empty;
            extension = Globals.ThisAddIn.Application.DefaultSaveFormat;
            Logging.LogDebug("extension={0}", extension);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = "docx";
            }
            Logging.LogDebug("returning extension = {0}", extension);
            return extension;
        }

        /// <summary>
        /// Replaces each character that is not allowed in a file name with '_' and then trims the
        /// ends: " a:b?.docx " becomes "a_b_.docx". A null text throws.
        /// </summary>
        public static string RemoveInvalidCharacters(string text)
        {
            var chars = Path.GetInvalidFileNameChars();
            foreach (var ch in chars)
            {
                text = text.Replace(ch, '_');
            }
            return text.Trim();
        }

        /// <summary>
        /// Returns the SHA-1 of the file's bytes as 40 uppercase hex digits with the dashes from
        /// BitConverter removed.
        /// </summary>
        public static string GetSha1(string path)
        {
            // FileShare.ReadWrite lets the hash be taken while another process, such as Word,
            // still has the file open for writing.
            using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sha = new SHA1CryptoServiceProvider())
                {
                    return BitConverter.ToString(sha.ComputeHash(fileStream)).Replace("-", string.Empty);
                }
            }
        }

        /// <summary>
        /// Only the value's presence counts: any value named EmailFooterDisabled, even 0, returns
        /// true.
        /// </summary>
        public static bool DoNotAddFooter()
        {
            var registrySettings = Registry.LocalMachine.OpenSubKey("Software\\Box\\Box for Office");
            if (registrySettings != null && registrySettings.GetValue("EmailFooterDisabled") != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as DoNotAddFooter: the value only has to exist, whatever it holds.
        /// </summary>
        public static bool OutlookPromptDisabled()
        {
            var registrySettings = Registry.LocalMachine.OpenSubKey("Software\\Box\\Box for Office");
            if (registrySettings != null && registrySettings.GetValue("OutlookPromptDisabled") != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null ribbon is ignored, and a failed Invalidate is logged instead of thrown so the
        /// calling callback carries on.
        /// </summary>
        public static void InvalidateRibbon(IRibbonUI ribbon)
        {
            if (ribbon != null)
            {
                try
                {
                    ribbon.Invalidate();
                }
                catch (Exception e)
                {
                    Logging.LogException(e, "exception during invalidating the backstage", Logging.GetModuleAndMethodName());
                }
            }
        }

        /// <summary>
        /// Sets the UI culture of the calling thread only, from Word's UI language ID; for example,
        /// LCID 1033 gives en-US.
        /// </summary>
        public static void SetThreadCulture()
        {
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Globals.ThisAddIn.Application.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI));
            }
            catch(Exception e)
            {
                // On failure the thread keeps its previous culture, so resources load in that
                // culture.
                Logging.LogException(e, "exception during setting the thread culture.");
            }
        }

        /// <summary>
        /// Releasing a semaphore that is already at its maximum count throws
        /// SemaphoreFullException; that exception is swallowed so extra releases do no harm.
        /// </summary>
        public static void ReleaseClosingDocumentSemaphore()
        {
            try
            {
                Globals.ThisAddIn.ClosingDocumentSemaphore.Release();
            }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// An empty argument list throws InvalidOperationException from Enumerable.Max.
        /// </summary>
        public static int Max(params int[] values)
        {
            return values.Max();
        }

        /// <summary>
        /// Point 10 pixels below the control's bottom edge, in its parent's coordinates: a control
        /// at (5, 20) that is 30 high gives (5, 60).
        /// </summary>
        public static Point PointBelow(System.Windows.Forms.Control control)
        {
            return new Point(control.Location.X, control.Location.Y + control.Height + 10);
        }

        /// <summary>
        /// Point 10 pixels to the right of the control's right edge: a control at (5, 20) that is
        /// 40 wide gives (55, 20).
        /// </summary>
        public static Point PointRightTo(System.Windows.Forms.Control control)
        {
            return new Point(control.Location.X + control.Width + 10, control.Location.Y);
        }

        /// <summary>
        /// Each path is tried on its own, so one failure is logged and the remaining files are
        /// still deleted; File.Delete does not throw for a missing file.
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
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            }
        }

        /// <summary>
        /// Deletes one file; a failure is logged and not thrown.
        /// </summary>
        internal static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Recursive delete of the folder and everything in it; failures, including a missing
        /// folder, are logged and not thrown.
        /// </summary>
        internal static void DeleteFolder(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file on disk, so the caller owns that file and
        /// should delete it.
        /// </summary>
        internal static string GetTempFileName()
        {
            return Path.GetTempFileName();
        }

        /// <summary>
        /// Reads the whole stream as text. Disposing the reader also closes the stream, so the
        /// caller cannot use it afterwards; any failure gives null.
        /// </summary>
        internal static string ReadStream(Stream stream)
        {
            try
            {
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
                return null;
            }
        }

        /// <summary>
        /// Builds the shared icon list on first call, keyed by lowercase file extension so that
        /// keys match GetFileExtension results, plus two folder keys.
        /// </summary>
        public static ImageList GetImageList()
        {
            if (_imageListSmall == null)
            {
                _imageListSmall = new ImageList();
                // Each bitmap is scaled to 24 by 28 pixels whatever its source size.
                _imageListSmall.ImageSize = new Size(24, 28);

                // Resource names are the key with "_64_" in front; the folder entries use
                // underscored resource names under camel-case keys.
                _imageListSmall.Images.Add("3gp", CommonFunctions.GetObject("_64_3gp") as Image);
                _imageListSmall.Images.Add("3gpp", CommonFunctions.GetObject("_64_3gpp") as Image);
                _imageListSmall.Images.Add("aac", CommonFunctions.GetObject("_64_aac") as Image);
                _imageListSmall.Images.Add("ai", CommonFunctions.GetObject("_64_ai") as Image);
                _imageListSmall.Images.Add("aiff", CommonFunctions.GetObject("_64_aiff") as Image);
                _imageListSmall.Images.Add("asp", CommonFunctions.GetObject("_64_asp") as Image);
                _imageListSmall.Images.Add("aspx", CommonFunctions.GetObject("_64_aspx") as Image);
                _imageListSmall.Images.Add("avi", CommonFunctions.GetObject("_64_avi") as Image);
                _imageListSmall.Images.Add("bmp", CommonFunctions.GetObject("_64_bmp") as Image);
                _imageListSmall.Images.Add("c", CommonFunctions.GetObject("_64_c") as Image);
                _imageListSmall.Images.Add("cdr", CommonFunctions.GetObject("_64_cdr") as Image);
                _imageListSmall.Images.Add("cplusplus", CommonFunctions.GetObject("_64_cplusplus") as Image);
                _imageListSmall.Images.Add("css", CommonFunctions.GetObject("_64_css") as Image);
                _imageListSmall.Images.Add("csv", CommonFunctions.GetObject("_64_csv") as Image);
                _imageListSmall.Images.Add("db", CommonFunctions.GetObject("_64_db") as Image);
                _imageListSmall.Images.Add("doc", CommonFunctions.GetObject("_64_doc") as Image);
                _imageListSmall.Images.Add("docx", CommonFunctions.GetObject("_64_docx") as Image);
                _imageListSmall.Images.Add("dot", CommonFunctions.GetObject("_64_dot") as Image);
                _imageListSmall.Images.Add("dotx", CommonFunctions.GetObject("_64_dotx") as Image);
                _imageListSmall.Images.Add("dwf", CommonFunctions.GetObject("_64_dwf") as Image);
                _imageListSmall.Images.Add("eps", CommonFunctions.GetObject("_64_eps") as Image);
                _imageListSmall.Images.Add("fla", CommonFunctions.GetObject("_64_fla") as Image);
                _imageListSmall.Images.Add("flv", CommonFunctions.GetObject("_64_flv") as Image);
                _imageListSmall.Images.Add("fnt", CommonFunctions.GetObject("_64_fnt") as Image);
                _imageListSmall.Images.Add("fon", CommonFunctions.GetObject("_64_fon") as Image);
                _imageListSmall.Images.Add("gdoc", CommonFunctions.GetObject("_64_gdoc") as Image);
                _imageListSmall.Images.Add("gdraw", CommonFunctions.GetObject("_64_gdraw") as Image);
                _imageListSmall.Images.Add("gif", CommonFunctions.GetObject("_64_gif") as Image);
                _imageListSmall.Images.Add("gslide", CommonFunctions.GetObject("_64_gslide") as Image);
                _imageListSmall.Images.Add("htm", CommonFunctions.GetObject("_64_htm") as Image);
                _imageListSmall.Images.Add("html", CommonFunctions.GetObject("_64_html") as Image);
                _imageListSmall.Images.Add("indd", CommonFunctions.GetObject("_64_indd") as Image);
                _imageListSmall.Images.Add("java", CommonFunctions.GetObject("_64_java") as Image);
                _imageListSmall.Images.Add("jpeg", CommonFunctions.GetObject("_64_jpeg") as Image);
                _imageListSmall.Images.Add("jpg", CommonFunctions.GetObject("_64_jpg") as Image);
                _imageListSmall.Images.Add("js", CommonFunctions.GetObject("_64_js") as Image);
                _imageListSmall.Images.Add("jsp", CommonFunctions.GetObject("_64_jsp") as Image);
                _imageListSmall.Images.Add("key", CommonFunctions.GetObject("_64_key") as Image);
                _imageListSmall.Images.Add("m3u", CommonFunctions.GetObject("_64_m3u") as Image);
                _imageListSmall.Images.Add("m4a", CommonFunctions.GetObject("_64_m4a") as Image);
                _imageListSmall.Images.Add("m4v", CommonFunctions.GetObject("_64_m4v") as Image);
                _imageListSmall.Images.Add("md", CommonFunctions.GetObject("_64_md") as Image);
                _imageListSmall.Images.Add("mid", CommonFunctions.GetObject("_64_mid") as Image);
                _imageListSmall.Images.Add("midi", CommonFunctions.GetObject("_64_midi") as Image);
                _imageListSmall.Images.Add("mov", CommonFunctions.GetObject("_64_mov") as Image);
                _imageListSmall.Images.Add("mp3", CommonFunctions.GetObject("_64_mp3") as Image);
                _imageListSmall.Images.Add("mp4", CommonFunctions.GetObject("_64_mp4") as Image);
                _imageListSmall.Images.Add("mpeg", CommonFunctions.GetObject("_64_mpeg") as Image);
                _imageListSmall.Images.Add("mpg", CommonFunctions.GetObject("_64_mpg") as Image);
                _imageListSmall.Images.Add("numbers", CommonFunctions.GetObject("_64_numbers") as Image);
                _imageListSmall.Images.Add("odp", CommonFunctions.GetObject("_64_odp") as Image);
                _imageListSmall.Images.Add("ods", CommonFunctions.GetObject("_64_ods") as Image);
                _imageListSmall.Images.Add("odt", CommonFunctions.GetObject("_64_odt") as Image);
                _imageListSmall.Images.Add("otf", CommonFunctions.GetObject("_64_otf") as Image);
                _imageListSmall.Images.Add("otp", CommonFunctions.GetObject("_64_otp") as Image);
                _imageListSmall.Images.Add("ots", CommonFunctions.GetObject("_64_ots") as Image);
                _imageListSmall.Images.Add("ott", CommonFunctions.GetObject("_64_ott") as Image);
                _imageListSmall.Images.Add("pages", CommonFunctions.GetObject("_64_pages") as Image);
                _imageListSmall.Images.Add("pdd", CommonFunctions.GetObject("_64_pdd") as Image);
                _imageListSmall.Images.Add("pdf", CommonFunctions.GetObject("_64_pdf") as Image);
                _imageListSmall.Images.Add("php", CommonFunctions.GetObject("_64_php") as Image);
                _imageListSmall.Images.Add("png", CommonFunctions.GetObject("_64_png") as Image);
                _imageListSmall.Images.Add("pot", CommonFunctions.GetObject("_64_pot") as Image);
                _imageListSmall.Images.Add("potx", CommonFunctions.GetObject("_64_potx") as Image);
                _imageListSmall.Images.Add("ppt", CommonFunctions.GetObject("_64_ppt") as Image);
                _imageListSmall.Images.Add("pptx", CommonFunctions.GetObject("_64_pptx") as Image);
                _imageListSmall.Images.Add("ps", CommonFunctions.GetObject("_64_ps") as Image);
                _imageListSmall.Images.Add("psb", CommonFunctions.GetObject("_64_psb") as Image);
                _imageListSmall.Images.Add("qt", CommonFunctions.GetObject("_64_qt") as Image);
                _imageListSmall.Images.Add("ra", CommonFunctions.GetObject("_64_ra") as Image);
                _imageListSmall.Images.Add("ram", CommonFunctions.GetObject("_64_ram") as Image);
                _imageListSmall.Images.Add("rar", CommonFunctions.GetObject("_64_rar") as Image);
                _imageListSmall.Images.Add("raw", CommonFunctions.GetObject("_64_raw") as Image);
                _imageListSmall.Images.Add("rtf", CommonFunctions.GetObject("_64_rtf") as Image);
                _imageListSmall.Images.Add("scala", CommonFunctions.GetObject("_64_scala") as Image);
                _imageListSmall.Images.Add("sql", CommonFunctions.GetObject("_64_sql") as Image);
                _imageListSmall.Images.Add("svg", CommonFunctions.GetObject("_64_svg") as Image);
                _imageListSmall.Images.Add("tgz", CommonFunctions.GetObject("_64_tgz") as Image);
                _imageListSmall.Images.Add("tif", CommonFunctions.GetObject("_64_tif") as Image);
                _imageListSmall.Images.Add("tiff", CommonFunctions.GetObject("_64_tiff") as Image);
                _imageListSmall.Images.Add("ttf", CommonFunctions.GetObject("_64_ttf") as Image);
                _imageListSmall.Images.Add("txt", CommonFunctions.GetObject("_64_txt") as Image);
                _imageListSmall.Images.Add("tz", CommonFunctions.GetObject("_64_tz") as Image);
                _imageListSmall.Images.Add("vsd", CommonFunctions.GetObject("_64_vsd") as Image);
                _imageListSmall.Images.Add("wav", CommonFunctions.GetObject("_64_wav") as Image);
                _imageListSmall.Images.Add("webba", CommonFunctions.GetObject("_64_webba") as Image);
                _imageListSmall.Images.Add("wma", CommonFunctions.GetObject("_64_wma") as Image);
                _imageListSmall.Images.Add("wmv", CommonFunctions.GetObject("_64_wmv") as Image);
                _imageListSmall.Images.Add("wpd", CommonFunctions.GetObject("_64_wpd") as Image);
                _imageListSmall.Images.Add("wpl", CommonFunctions.GetObject("_64_wpl") as Image);
                _imageListSmall.Images.Add("zip", CommonFunctions.GetObject("_64_zip") as Image);
                _imageListSmall.Images.Add("xhtml", CommonFunctions.GetObject("_64_xhtml") as Image);
                _imageListSmall.Images.Add("xls", CommonFunctions.GetObject("_64_xls") as Image);
                _imageListSmall.Images.Add("xlsx", CommonFunctions.GetObject("_64_xlsx") as Image);
                _imageListSmall.Images.Add("xlt", CommonFunctions.GetObject("_64_xlt") as Image);
                _imageListSmall.Images.Add("xltx", CommonFunctions.GetObject("_64_xltx") as Image);
                _imageListSmall.Images.Add("xml", CommonFunctions.GetObject("_64_xml") as Image);
                _imageListSmall.Images.Add("xhtml", CommonFunctions.GetObject("_64_xhtml") as Image);
                _imageListSmall.Images.Add("folderPrivate", CommonFunctions.GetObject("_64_folder_private") as Image);
                _imageListSmall.Images.Add("folderCollab", CommonFunctions.GetObject("_64_folder_collab") as Image);
            }
            return _imageListSmall;
        }

        /// <summary>
        /// Reads the cache-check interval from the machine-wide key; if the key or value is absent,
        /// the built-in default is kept.
        /// </summary>
        public static int CheckCacheIntervalMinutes()
        {
            var registryKey = @"CheckCacheIntervalMinutes";
            int intervalInMinutes = Constants.CheckCacheIntervalMinutes;
            RegistryKey registrySettings = Registry.LocalMachine.OpenSubKey(Path.Combine("SOFTWARE", "Box\\Box for Office"));
            if (
                registrySettings != null &&
                registrySettings.GetValue(registryKey) != null &&
                Int32.TryParse(registrySettings.GetValue(registryKey).ToString(), out intervalInMinutes))
            {
                // A parsed value must be from 1 up to the default; zero, negatives and larger
                // values are replaced by the default, so the registry can only shorten the
                // interval.
                if (intervalInMinutes <= 0 || intervalInMinutes > Constants.CheckCacheIntervalMinutes)
                {
                    Logging.LogInfo(String.Format("Found CheckCacheIntervalMinutes:" +
                        " {0} is gratter than default value using default value: {1}",
                        intervalInMinutes,
                        Constants.CheckCacheIntervalMinutes));
                    intervalInMinutes = Constants.CheckCacheIntervalMinutes;
                }
            }
            Logging.Log(String.Format("{0}:{1}", registryKey, intervalInMinutes));
            return intervalInMinutes;
        }

        /// <summary>
        /// Starts at 0 and stays 0 when the key or value is missing or does not parse; unlike the
        /// cache interval, there is no clamping, so any parsed integer is returned.
        /// </summary>
        public static int GetMetricsIntervalMinutes()
        {
            var registryKey = "SendMetricsIntervalMinutes";
            int intervalInMinutes = 0;
            RegistryKey registrySettings = Registry.LocalMachine.OpenSubKey(Path.Combine("SOFTWARE", "Box\\Box for Office"));
            if (registrySettings != null)
            {
                var value = registrySettings.GetValue(registryKey);
                if (value != null)
                {
                    Int32.TryParse(value.ToString(), out intervalInMinutes);
                }
            }
            Logging.Log(String.Format("{0}:{1}", registryKey, intervalInMinutes));
            return intervalInMinutes;
        }

        /// <summary>
        /// Same pattern as CheckCacheIntervalMinutes, but with a double and a lower limit of zero,
        /// so 0 days is accepted.
        /// </summary>
        public static double DaysToKeepFilesInCache()
        {
            var registryKey = @"DaysToKeepFilesInCache";
            double daysToKeepFilesInCache = Constants.DaysToKeepFilesInCache;
            RegistryKey registrySettings = Registry.LocalMachine.OpenSubKey(Path.Combine("SOFTWARE", "Box\\Box for Office"));
            if (
                registrySettings != null &&
                registrySettings.GetValue(registryKey) != null &&
                double.TryParse(registrySettings.GetValue(registryKey).ToString(), out daysToKeepFilesInCache))
            {
                // Negative values and values above the default are replaced by the default.
                if (daysToKeepFilesInCache < 0 || daysToKeepFilesInCache > Constants.DaysToKeepFilesInCache)
                {
                    Logging.LogInfo(String.Format("Found DaysToKeepFilesInCache:" +
                        " {0} is gratter than default value using default value: {1}",
                        daysToKeepFilesInCache,
                        Constants.DaysToKeepFilesInCache));
                    daysToKeepFilesInCache = Constants.DaysToKeepFilesInCache;
                }
            }
            Logging.Log(String.Format("{0}:{1}", registryKey, daysToKeepFilesInCache));
            return daysToKeepFilesInCache;
        }
        /// <summary>
        /// Stores the flag per product as a DWORD, 1 for true and 0 for false, under the current
        /// user; CreateSubKey creates the key if it does not exist yet.
        /// </summary>
        public static void SetClosedSuccessfullyFlag(bool value, string product)
        {
            var productClosedSuccessfullyFlagKeyName = closedSuccessfullyFlagKeyName + product;
            try
            {
                var boxApplicationKeyPath = Path.Combine("SOFTWARE", "Box\\Box for Office");
                Registry.CurrentUser.CreateSubKey(boxApplicationKeyPath).SetValue(productClosedSuccessfullyFlagKeyName, Convert.ToInt32(value), RegistryValueKind.DWord);
                Logging.Log(string.Format("ClosedSuccessfully Flag set to: {0}", value.ToString()), Logging.LogLevel.Info);
            }
            catch (Exception ex)
            {
                // A write failure is logged and not thrown, so the value in the registry may keep
                // its previous state.
                Logging.Log(string.Format("ClosedSuccessfully Flag failed to be set: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Reports a crash when the product's stored flag is 0, meaning it was set false and never
        /// set back to true.
        /// </summary>
        public static bool AddInCrashedPreviously(string product)
        {
            var productClosedSuccessfullyFlagKeyName = closedSuccessfullyFlagKeyName + product;
            try
            {
                var lastSessionCrashed = false;
                var boxApplicationKeyPath = Path.Combine("SOFTWARE", "Box\\Box for Office");
                RegistryKey keyUser = Registry.CurrentUser.OpenSubKey(boxApplicationKeyPath);
                // A missing key or value counts as no crash, so the first run of a product returns
                // false.
                if (keyUser != null && keyUser.GetValue(productClosedSuccessfullyFlagKeyName) != null)
                {
                    // Any non-zero stored value means a clean close.
                    lastSessionCrashed = !Convert.ToBoolean(keyUser.GetValue(productClosedSuccessfullyFlagKeyName));
                }
                return lastSessionCrashed;
            }
            catch (Exception ex)
            {
                Logging.Log(string.Format("ClosedSuccessfully Flag read failed: {0}", ex.ToString()));
                // A read failure also counts as no crash.
                return false;
            }
        }

        /// <summary>
        /// Returns defaultValue when RegistryUtils reports the value as not found; only a value
        /// that was found is logged.
        /// </summary>
        public static bool IsEnabledInRegistry(string key, bool defaultValue)
        {
            bool result;
            if (!RegistryUtils.GetLocalMachineSubKeyValue("Software\\Box\\Box for Office", key, out result))
            {
                return defaultValue;
            }
            Logging.Log(string.Format("{0} is set in registry to {1}", key, result),
                Logging.LogLevel.Info);
            return result;
        }

        public static bool IsWebView2Enabled()
        {
            // Defaults to true, so login uses WebView2 unless the registry turns it off.
            return IsEnabledInRegistry("LoginWithWebView2", true);
        }

        public static bool IsAllowSSOUsingOSPrimaryAccountEnabled()
        {
            // Also defaults to true when the value is absent from the registry.
            return IsEnabledInRegistry("WebView2AllowSingleSignOnUsingOSPrimaryAccount", true);
        }

    }
}
