/*
 * Static helpers for an Excel add-in: wrappers around the Excel Application for the active
 * workbook (name, extension, save, save-as, open, merge, saved flag, alerts), a table of save
 * formats with their extensions, lookups of localized strings and icon images from resource
 * managers, and reads and writes of add-in settings in the registry, plus small file, stream and
 * layout helpers. The extension helpers form a chain: GetValidExtension asks
 * DocumentHasNeverBeenSaved, which goes through FullDocumentName, then takes DocumentExtension,
 * which goes through DocumentName and GetFileExtension. Two lazily built static caches, the
 * save-format list and the icon ImageList, are filled on first call and the same objects are
 * returned afterwards. GetString sets the thread UI culture from Excel before every lookup, so
 * cached format descriptions carry the language in effect when the list was first built.
 */
namespace Box.Backstage.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Windows.Forms;

    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Win32;

    using Box.Excel.AddIn;
    using Box.Excel.AddIn.Properties;
    using Box.Excel.AddIn.Localization;
    using System.Globalization;
    using Box.GlobalLibrary;

    /// <summary>
    /// All members are static and the class keeps no instance state; the only shared state is the
    /// two lazy caches and the registry value-name prefix at the end.
    /// </summary>
    public class CommonFunctions
    {
        #region *** constructor ***

        /// <summary>
        /// Save-format cache built by the first SupportedDocumentType call; later calls return this
        /// same list object, so a caller that modifies it changes it for every later caller.
        /// </summary>
        private static List<SavingFileFormat> _saveFormats;
        /// <summary>
        /// Icon cache built by the first GetImageList call and handed to every caller after that.
        /// </summary>
        private static ImageList _imageListSmall;

        #endregion *** constructor ***

        #region *** Resources ***

        /// <summary>
        /// Looks up a binary resource by key in the add-in's resource set. ResourceManager returns
        /// null for a missing key, and a thrown exception is logged with the key and also ends in
        /// null, so callers must handle null either way.
        /// </summary>
        public static object GetObject(string key)
        {
            object result = null;

            try
            {
                result = Excel.AddIn.Properties.Resources.ResourceManager.GetObject(key);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(), key));
            }

            return result;
        }

        /// <summary>
        /// Three outcomes: the localized text, null when the key is missing (ResourceManager
        /// returns null without throwing), or an empty string when the lookup throws.
        /// </summary>
        public static string GetString(string key)
        {
            // Needed before each lookup because ResourceManager.GetString without a culture
            // argument uses the thread's CurrentUICulture; without it, text would come back in
            // whatever culture the calling thread happens to have.
            SetThreadCulture();
            var result = string.Empty;
            try
            {
                result = Excel.AddIn.Localization.Resources.ResourceManager.GetString(key);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(), key));
                return result;
            }

            // Example: a two-character string such as OK becomes four characters, the two added
            // ones being zero-width spaces that take no visible room; a null result skips this
            // check and is returned as null.
            if (result != null && result.Length <= 2)
            {
                // the add-in panel is hardcoded with 15 and 18 pixel width
                // a string of length 2 is too small for the panel
                result = result + '\u200B' + '\u200B';
            }

            return result;
        }

        #endregion *** Resources ***

        #region *** Document Name ***

        /// <summary>
        /// Returns the active workbook's FullName, which is folder plus file name for a saved
        /// workbook and only the name for one never saved, or an empty string when no workbook is
        /// open. It catches nothing; FullDocumentName and IsADocumentOpen wrap it and turn a
        /// failure into an empty string or false.
        /// </summary>
        private static string GetFullDocumentName()
        {
            var result = string.Empty;

            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
    
            // The count check keeps ActiveWorkbook from being read when no workbook is open.
            if (app.Workbooks.Count > 0)
            {
                return app.ActiveWorkbook.FullName;
            }
            return string.Empty;
        }

        //*****************************************************
        //
        // DocumentName
        //
        // Purpose:		gets the filename from Excel
        //
        //*****************************************************/
        public static string FullDocumentName()
        {
            var result = string.Empty;

            // Any exception from the COM call is swallowed without logging and yields an empty
            // string, so callers cannot tell a failure from no open workbook; only a successful
            // lookup reaches the debug log.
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

        //*****************************************************
        //
        // DocumentName
        //
        // Purpose:		gets the filename from Excel
        //
        //*****************************************************/
        public static string DocumentName()
        {
            var result = string.Empty;
            // Unlike FullDocumentName this returns only the file name without folder, and a
            // failure is logged before the empty string is returned. Example: a workbook at
            // C:\Docs\Budget.xlsm gives Budget.xlsm.
            try
            {
                Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
                result = app.Workbooks.Count > 0 ? app.ActiveWorkbook.Name : string.Empty;
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                return result;
            }

            return result;
        }

        //*****************************************************
        //
        // Merge
        //
        // Purpose:		Merge two workbooks
        //
        //*****************************************************/
        public static void Merge(String fullPath)
        {
            // Merges the workbook at fullPath into the active workbook through Excel's
            // MergeWorkbook; nothing here checks for an active workbook or catches errors, so any
            // exception reaches the caller.
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            app.ActiveWorkbook.MergeWorkbook(fullPath);
        }

        //*****************************************************
        //
        // DocumentExtension
        //
        // Purpose:		gets the extension of the filename from Excel
        //
        //*****************************************************/
        public static string DocumentExtension()
        {
            // Example: an active workbook named Budget.XLSM yields xlsm because GetFileExtension
            // lowercases; a name without a dot yields an empty string.
            return GetFileExtension(DocumentName());
        }

        public static bool DocumentHasNeverBeenSaved()
        {
            // Path.GetDirectoryName returns an empty string for a bare name with no folder part,
            // so a workbook whose FullName is only a name counts as never saved. Example: FullName
            // Book1 gives true, while C:\Docs\Book1.xlsx gives C:\Docs and so false.
            return string.IsNullOrEmpty(Path.GetDirectoryName(FullDocumentName()));
        }

        //*****************************************************
        //
        // TurnOffAlerts
        //
        // Purpose:     clears false alerts such as the ones about saving the file to a floppy
        //
        //*****************************************************/
        public static void TurnOffAlerts()
        {
            // Turning DisplayAlerts off stops Excel from raising its own prompts during the
            // following operations. Any failure is ignored, so callers cannot rely on alerts being
            // off; pair each call with TurnOnAlerts, otherwise alerts stay off until something
            // sets them back.
            try
            {
                Globals.ThisAddIn.Application.DisplayAlerts = false;
            }
            catch 
            { 
            }
        }

        //*****************************************************
        //
        // TurnOnAlerts
        //
        // Purpose:     turns the alerts back on
        //
        //*****************************************************/
        public static void TurnOnAlerts()
        {
            // Restores DisplayAlerts to true; like TurnOffAlerts it swallows every exception.
            try
            {
                Globals.ThisAddIn.Application.DisplayAlerts = true;
            }
            catch 
            { 
            }
        }

        //*****************************************************
        //
        // Save
        //
        // Purpose:		Saves the document with no Save As dialog
        //              
        //*****************************************************/
        public static void Save()
        {
            // Saves the active workbook in place and then reads its Saved flag; if Excel still
            // reports unsaved changes, a COMException is thrown, so callers see a save that did
            // not take effect as an error just like a failing COM call.
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            app.ActiveWorkbook.Save();

            // verify the saving  
            if (!app.ActiveWorkbook.Saved)
            {
                throw new COMException("file not saved");   
            }
        }
    
        #endregion *** Document Name ***

        #region *** Extensions ***

        //*****************************************************
        //
        // GetExtension()
        //
        // Parameters:	
        //
        // Purpose:		get the extension from the path
        //
        //*****************************************************/
        public static String GetExtension()
        {
            // Gives an empty string for a never-saved workbook, where GetValidExtension gives the
            // default extension instead.
            var extension = DocumentHasNeverBeenSaved() ? string.Empty : DocumentExtension();
            Logging.LogDebug("extension={0}", extension);
            return extension;
        }

        //*****************************************************
        //
        // GetValidExtension()
        //
        // Parameters:	
        //
        // Purpose:		get the extension from the path or the default extension
        //
        //*****************************************************/
        public static String GetValidExtension()
        {
            // Return extension of current document if it has been saved. Otherwise, get system default extension.
            var extension = DocumentHasNeverBeenSaved() ? GetDefaultExtension() : DocumentExtension();
            // Example: a new unsaved workbook gives xlsx from GetDefaultExtension; a saved
            // Report.xls gives xls.
            Logging.LogDebug("extension={0}", extension);
            return extension;
        }

        //*****************************************************
        //
        // GetValidExtensions()
        //
        // Parameters:	
        //
        // Purpose:		get the allowed extensions and the extension of the current document
        //
        //*****************************************************/
        public static HashSet<String> GetValidExtensions()
        {
            // Starts from the keys of Constants.AllowedExtensions and adds the current document's
            // extension, or the default one for an unsaved workbook, so a document saved with an
            // extension outside the allowed list still appears in the set. The HashSet keeps each
            // extension once.
            var extensions = new HashSet<string>();
            foreach (string extension in Constants.AllowedExtensions.Keys)
            {
                extensions.Add(extension);
            }
            if (!extensions.Contains(GetValidExtension()))
            {
                extensions.Add(GetValidExtension());
            }
            return extensions;
        }

        //*****************************************************
        //
        // SaveAs
        //
        // Parameters:	savePath        complete path including filename
        //              saveFileFormat  format to save the workbook in
        //
        // Purpose:     saves the active workbook to the given path and format
        //
        //*****************************************************/
        public static void SaveAs(string savePath, object saveFileFormat)
        {
            // The cast to _Workbook reaches the workbook interface's SaveAs. saveFileFormat is
            // handed to Excel unchanged as the file-format argument, so it must be a value Excel
            // accepts, such as an XlFileFormat from SupportedDocumentType; Type.Missing leaves
            // each other optional argument at Excel's default, and xlNoChange keeps the current
            // access mode.
            _Workbook workbook = (_Workbook)Globals.ThisAddIn.Application.ActiveWorkbook;
            workbook.SaveAs(savePath, saveFileFormat, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// Add the Excel extension according to the format to the name parameter.
        /// Example: given the inputs "myNewFile" and XlFileFormat.XlExcel8 the return will be "myNewFile.xls" 
        /// </summary>
        /// <param name="name">The filename given by the user</param>
        /// <returns>The filename parameter with Excel extension</returns>
        public static string GetFileNameWithExtension(string name)
        {
            // Example: myNewFile has no extension, fails the check and becomes myNewFile.xlsx,
            // because GetDefaultExtension returns xlsx; a name whose extension is already in the
            // version's list comes back unchanged, and one with an unlisted extension abc gets the
            // default appended after it, as in notes.abc.xlsx.
            if (!IsSupportedDocumentType(name))
            {
                return string.Format("{0}.{1}", name, GetDefaultExtension());
            }
            return name;
        }

        /// <summary>
        /// Builds the list of Excel save formats on first use and returns the cached list
        /// afterwards. Each entry pairs an XlFileFormat with a localized description and its
        /// extensions. Several formats share an extension (txt four times, csv three times, xls and
        /// xlsx twice each), so an extension alone does not pick one format; IsSupportedFileFormat
        /// tests one entry at a time. Descriptions are resolved once, in the UI culture active at
        /// the first call.
        /// </summary>
        public static List<SavingFileFormat> SupportedDocumentType()
        {
            if (_saveFormats == null)
            {
                _saveFormats = new List<SavingFileFormat>();
                // Entries keep insertion order, so the plain xlsx workbook comes before the strict
                // xlsx format added near the end, and a caller that takes the first entry matching
                // xlsx gets the plain one.
                SavingFileFormat sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenXMLWorkbook, Description = GetString("ExcelExtensionWorkbook"), Extensions = new List<string>() { "xlsx" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenXMLWorkbookMacroEnabled, Description = GetString("ExcelExtensionWorkbookMacroEnabled"), Extensions = new List<string>() { "xlsm" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlExcel12, Description = GetString("ExcelExtensionBinaryWorkbook"), Extensions = new List<string>() { "xlsb" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlExcel8, Description = GetString("ExcelExtensionFormatWorkbook"), Extensions = new List<string>() { "xls" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlWebArchive, Description = GetString("ExcelExtensionWebArchive"), Extensions = new List<string>() { "mht", "mhtml" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlHtml, Description = GetString("ExcelExtensionFormatHTML"), Extensions = new List<string>() { "htm", "html" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenXMLTemplate, Description = GetString("ExcelExtensionXMLTemplate"), Extensions = new List<string>() { "xltx" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenXMLTemplateMacroEnabled, Description = GetString("ExcelExtensionTemplateMacroEnabled"), Extensions = new List<string>() { "xltm" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlTemplate, Description = GetString("ExcelExtensionTemplate"), Extensions = new List<string>() { "xlt" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlCurrentPlatformText, Description = GetString("ExcelExtensionText"), Extensions = new List<string>() { "txt" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlUnicodeText, Description = GetString("ExcelExtensionUnicodeText"), Extensions = new List<string>() { "txt" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlXMLSpreadsheet, Description = GetString("ExcelExtensionXMLSpreadsheet"), Extensions = new List<string>() { "xml" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlExcel5, Description = GetString("ExcelExtensionFormatExcelWorkook"), Extensions = new List<string>() { "xls" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlCSV, Description = GetString("ExcelExtensionCSV"), Extensions = new List<string>() { "csv" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlTextPrinter, Description = GetString("ExcelExtensionTextPrinter"), Extensions = new List<string>() { "prn" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlTextMac, Description = GetString("ExcelExtensionTextMac"), Extensions = new List<string>() { "txt" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlTextMSDOS, Description = GetString("ExcelExtensionTextDOS"), Extensions = new List<string>() { "txt" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlCSVMac, Description = GetString("ExcelExtensionCSVMac"), Extensions = new List<string>() { "csv" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlCSVMSDOS, Description = GetString("ExcelExtensionCSVDOS"), Extensions = new List<string>() { "csv" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlDIF, Description = GetString("ExcelExtensionDIF"), Extensions = new List<string>() { "dif" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlSYLK, Description = GetString("ExcelExtensionSYLK"), Extensions = new List<string>() { "slk" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenXMLAddIn, Description = GetString("ExcelExtensionAddin"), Extensions = new List<string>() { "xlam" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlAddIn, Description = GetString("ExcelExtensionFormatAddin"), Extensions = new List<string>() { "xla" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenXMLStrictWorkbook, Description = GetString("ExcelExtensionStrictWorkbook"), Extensions = new List<string>() { "xlsx" } };
                _saveFormats.Add(sd);
                sd = new SavingFileFormat() { FileFormat = XlFileFormat.xlOpenDocumentSpreadsheet, Description = GetString("ExcelExtensionSpreadsheet"), Extensions = new List<string>() { "ods" } };
                _saveFormats.Add(sd);
            }
            return _saveFormats;
        }

        /// <summary>
        /// Checks if the document type is supported
        /// </summary>
        /// <param name="name">The filename of the document</param>
        /// <returns>True if the document's extension is supported</returns>
        public static bool IsSupportedDocumentType(string name)
        {
            // The extension list is chosen by the exact version string: 14.0 selects
            // Constants.Excel2010Extenstions and any other string selects
            // Constants.Excel2013Extenstions. The extension is lowercased first, so Book.XLSX
            // matches a lowercase entry.
            var extFile = GetFileExtension(name).ToLowerInvariant();
            var extensions = AppVersion().Equals("14.0") ? Constants.Excel2010Extenstions : Constants.Excel2013Extenstions;

            return extensions.Contains(extFile);
        }

        public static bool IsSupportedFileFormat(SavingFileFormat savingFormat, string name)
        {
            // Tests the file's lowercased extension against one format's extension list. Example:
            // for the web archive entry, Sheet.MHTML gives mhtml and matches, while Sheet.htm does
            // not, since htm belongs to the HTML entry.
            var extFile = GetFileExtension(name).ToLowerInvariant();
            decimal count = savingFormat.Extensions.Where(ext => ext.Equals(extFile)).Count();
            return count > 0;
        }
    
        /// <summary>
        /// Returns the file extension from the filename parameter  
        /// Example: return "txt" given "myNewFile.txt"
        /// </summary>
        /// <param name="name">Filename with extension</param>
        /// <returns>The file extension</returns>
        public static string GetFileExtension(string name)
        {
            // Splits on every dot and takes the last piece, lowercased. Examples: report.v2.XLSX
            // gives xlsx; README gives a one-element array and so an empty string; a name ending
            // in a dot gives an empty last piece. A null name throws NullReferenceException.
            string[] fileNameElements = name.Split('.');
            if (fileNameElements.Length <= 1)
            {
                return string.Empty;
            }
            // File's name can contain dots. Last part is extension (Eg: INV:2020.04.12-A1.txt).
            return fileNameElements[fileNameElements.Length - 1].ToLower(); 
        }

        #endregion *** Extensions ***

        #region *** Files ***
        //*****************************************************
        //
        // OpenFile
        //
        // Parameters:	fullFileName    full path including filename of file to open
        //
        // Purpose:		open a file
        //
        //*****************************************************/
        public static void OpenFile(string fullName)
        {
            // Count and version are logged first so the branch taken below can be traced from the
            // log.
            int workbookCount = Globals.ThisAddIn.Application.Workbooks.Count;
            string appVersion = Globals.ThisAddIn.Application.Version;

            Logging.LogInfo($"Opening Excel file {fullName}. Workbooks count {workbookCount}, Excel version {appVersion}");

            // The extra step runs only when all three hold: no workbook is open, the version
            // string is exactly 16.0, and the machine-wide ForceToCloseBackstage registry lookup
            // both reports a value and returns true. Otherwise the file is opened directly.
            if (workbookCount == 0 && appVersion == "16.0")
            {
                bool exist = RegistryUtils.GetLocalMachineSubKeyValue(@"Software\Box\Box for Office", "ForceToCloseBackstage", out bool value);

                Logging.LogInfo($"Validating workaround prerequisites. Does exist key in the registry: {exist}, key value: {value}");

                if (exist && value)
                {
                    Logging.LogInfo("All prerequisites where met. Executing workaround logic...");

                    // A blank workbook is added and closed again without saving before the real
                    // open, so no empty workbook is left behind and no save prompt appears for it.
                    Microsoft.Office.Interop.Excel.Workbook wb = Globals.ThisAddIn.Application.Workbooks.Add();

                    wb.Close(SaveChanges: false);
                }
            }

            // Workbooks.Open throws when Excel cannot open the file; nothing here catches it.
            Globals.ThisAddIn.Application.Workbooks.Open(fullName);
        }

        /// <summary>
        /// Checks if the document is saved
        /// </summary>
        /// <returns>True if the document is saved</returns>
        public static bool IsDocumentSaved()
        {
            // These three accessors work on the active workbook's Saved flag and assume a workbook
            // is active; none checks for null.
            return Globals.ThisAddIn.Application.ActiveWorkbook.Saved;
        }

        /// <summary>
        /// Sets the document as unsaved
        /// </summary>
        public static void SetDocumentAsUnsaved()
        {
            // Marking the workbook unsaved makes Excel treat it as changed, so closing it brings
            // up the save prompt.
            Globals.ThisAddIn.Application.ActiveWorkbook.Saved = false;
        }

        /// <summary>
        /// Sets the document as saved 
        /// </summary>
        public static void SetDocumentAsSaved()
        {
            // Marking the workbook saved lets Excel close it without a save prompt even when it
            // has edits.
            Globals.ThisAddIn.Application.ActiveWorkbook.Saved = true;
        }

        #endregion *** Files ***

        #region *** Events ***

        public static void FireEvent(Object obj, EventHandler eventHandler)
        {
            // Invokes the handler with obj as sender and null as the EventArgs, so subscribers
            // must not read the arguments; a null handler, meaning no subscribers, is skipped.
            EventHandler saved = eventHandler;
            if (saved != null)
            {
                saved(obj, null);
            }
        }

        public static string AppVersion()
        {
            // Excel's version string as returned; IsSupportedDocumentType and OpenFile compare it
            // to literal strings, so its exact form matters.
            return Globals.ThisAddIn.Application.Version;
        }

        public static string AppName()
        {
            return "Excel";
        }

        /// <summary>
        /// This is false when the name lookup throws, or returns an empty string because no
        /// workbook is open.
        /// </summary>
        public static bool IsADocumentOpen()
        {
            try
            {
                if (string.IsNullOrEmpty(GetFullDocumentName())) return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static string GetDefaultExtension()
        {
            // Returns xlsx: the local starts empty and nothing assigns it before the whitespace
            // test, so the fallback branch is taken.
            string extension = string.Empty;
 
            Logging.LogDebug("extension={0}", extension);

            if (string.IsNullOrWhiteSpace(extension))
            {
                // default to Excel 2007
                extension = "xlsx";
            }

            Logging.LogDebug("returning extension = {0}", extension);
            return extension;
        }

        //*****************************************************
        //
        // RemoveInvalidCharacters
        //
        // Parameters:	file name
        //
        // Purpose:		removes invalid chars from the file name
        //
        //*****************************************************/
        public static string RemoveInvalidCharacters(string text)
        {
            // Replaces each character from Path.GetInvalidFileNameChars with an underscore, then
            // trims surrounding whitespace. Example on Windows: " Q1/Q2: plan " becomes "Q1_Q2_
            // plan". Path separators count as invalid file-name characters, so a full path becomes
            // one flat name. A null text throws.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                text = text.Replace(c, '_');
            }
            return text.Trim();
        }

        public static String GetSha1(String path)
        {
            // FileShare.ReadWrite lets the file be hashed while another process holds it open for
            // writing. BitConverter renders the 20-byte SHA-1 digest as uppercase hex pairs joined
            // by dashes; dropping the dashes gives a 40-character uppercase hex string. A missing
            // file or denied access throws to the caller.
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var hash = sha1.ComputeHash(fs);
                var formatted = BitConverter.ToString(hash);
                return formatted.Replace("-", String.Empty);
            }
        }

        /// <summary>
        /// Check the registry for a value that indicates that the email footer should not be added.
        /// </summary>
        public static bool DoNotAddFooter()
        {
            // Only the presence of the EmailFooterDisabled value under the local-machine key
            // counts; its data is never read, so even a value of 0 turns the footer off. A missing
            // key or value gives false.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office");
            return (registryKey != null && registryKey.GetValue(@"EmailFooterDisabled") != null);
        }

        /// <summary>
        /// Check the registry for a value that indicates that the user doesn't need to be prompted
        /// to choose whether to share an encrypted (password protected) file.
        /// </summary>
        public static bool OutlookPromptDisabled()
        {
            // Same presence-only test as DoNotAddFooter, for the OutlookPromptDisabled value.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office");
            return (registryKey != null && registryKey.GetValue(@"OutlookPromptDisabled") != null);
        }

        /// <summary>
        /// Make the ribbon re-evaluate everything.
        /// Notes: don't call it from the ribbon object that is invalidating itself
        /// since the call is synchronous.
        /// </summary>
        public static void InvalidateRibbon(IRibbonUI ribbon)
        {
            // A null ribbon is a no-op; exceptions from Invalidate are logged and not rethrown, so
            // the caller carries on either way.
            if (ribbon != null)
            {
                try
                {
                    ribbon.Invalidate();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "exception during invalidating the backstage", Logging.GetModuleAndMethodName());
                }
            }
        }

        /// <summary>
        /// Set UI Culture to the Excel UI culture
        /// </summary>
        public static void SetThreadCulture()
        {
            try
            {
                // get_LanguageID returns the UI language as a numeric locale ID, which the
                // CultureInfo constructor turns into a culture. If the call or the ID fails, the
                // error is logged and the thread keeps its current UI culture, so GetString falls
                // back to that culture's resources.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Globals.ThisAddIn.Application.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI));
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "exception during setting the thread culture.", Logging.GetModuleAndMethodName());
            }
        }

        /// <summary>
        /// Releases the semaphore taken when opening a document in the app. This method must be
        /// executed into a try catch block, because when the semaphore is not full, a SemaphoreFullException is
        /// thrown
        /// </summary>
        public static void ReleaseClosingDocumentSemaphore()
        {
            try
            {
                // Only SemaphoreFullException is swallowed, so releasing more often than the
                // semaphore was taken is harmless; any other exception, such as one from a
                // disposed semaphore, still reaches the caller.
                Globals.ThisAddIn.ClosingDocumentSemaphore.Release();
            }
            catch (SemaphoreFullException) { }
        }

        public static int Max(params int[] values)
        {
            // Uses LINQ Max, which throws InvalidOperationException when no values are passed.
            return values.Max();
        }

        public static System.Drawing.Point PointBelow(Control control)
        {
            // Point 10 pixels below the control, aligned with its left edge. Example: Location
            // (20, 30) and Height 25 give (20, 65).
            return new System.Drawing.Point(control.Location.X, control.Location.Y + control.Height + 10);
        }

        public static System.Drawing.Point PointRightTo(Control control)
        {
            // Point 10 pixels right of the control, aligned with its top edge. Example: Location
            // (20, 30) and Width 100 give (130, 30).
            return new System.Drawing.Point(control.Location.X + control.Width + 10, control.Location.Y);
        }

        internal static void DeleteFiles(params string[] path)
        {
            // Each path is deleted in its own try, so one failure is logged and the remaining
            // paths are still attempted. File.Delete does not throw for a file that does not
            // exist.
            foreach(string file in path)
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

        internal static void DeleteFile(string path)
        {
            try
            {
                // Single-path form of DeleteFiles with the same log-and-continue handling.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        internal static void DeleteFolder(string path)
        {
            try
            {
                // The true argument removes the folder together with all its files and subfolders;
                // any failure, including a missing folder, is logged and not rethrown.
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        internal static string GetTempFileName()
        {
            // Path.GetTempFileName creates an empty file on disk and returns its path, so the
            // caller owns that file and must remove it, for example with DeleteFile.
            return Path.GetTempFileName();
        }

        internal static string ReadStream(Stream stream)
        {
            try
            {
                // Disposing the StreamReader also closes the stream passed in, so the caller
                // cannot use that stream afterwards. A read failure is logged and gives null
                // rather than an empty string.
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                return null;
            }
        }

        public static ImageList GetImageList()
        {
            // Built once and then reused. Keys are lowercase file extensions, so callers look an
            // icon up by extension; every resource image is scaled to the 24 by 28 size set here.
            if (_imageListSmall == null)
            {
                _imageListSmall = new ImageList()
                {
                    ImageSize = new Size(24, 28)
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
                // The two folder icons are keyed by these names rather than by an extension.
                _imageListSmall.Images.Add("folderPrivate", GetObject("_64_folder_private") as Image);
                _imageListSmall.Images.Add("folderCollab", GetObject("_64_folder_collab") as Image);
            }

            return _imageListSmall;
        }

        public static int CheckCacheIntervalMinutes()
        {
            string cachescheduleIntervalKey = "CheckCacheIntervalMinutes";
            // Starts from Constants.CheckCacheIntervalMinutes and lets the registry only shorten
            // it: a parsable value above 0 and not above the default is used, anything else falls
            // back. Example with a default of 60: 15 gives 15, while 0, 90 or a non-numeric value
            // give 60.
            int cachescheduleinterval = Constants.CheckCacheIntervalMinutes;
            // Path.Combine yields SOFTWARE followed by the product subkey; registry key names
            // ignore case, so this is the same local-machine key the other readers open with
            // different casing.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Path.Combine("SOFTWARE", "Box\\Box for Office"));
            if (registryKey != null)
            {
                // The value must exist and its ToString must parse as an int, so both a DWORD 30
                // and the string 30 are accepted.
                if (
                    (registryKey.GetValue(cachescheduleIntervalKey) != null)
                    && (int.TryParse(registryKey.GetValue(cachescheduleIntervalKey).ToString(), out int parsedInterval))
                    )
                {
                    cachescheduleinterval = parsedInterval;
                    if (cachescheduleinterval <= 0 || cachescheduleinterval > Constants.CheckCacheIntervalMinutes)
                    {
                        Logging.LogInfo(string.Format("Found CheckCacheIntervalMinutes: {0} is gratter than default value using default value: {1}", cachescheduleinterval, Constants.CheckCacheIntervalMinutes));
                        cachescheduleinterval = Constants.CheckCacheIntervalMinutes;
                    }
                }
            }
            Logging.Log(string.Format("{0}:{1}", cachescheduleIntervalKey, cachescheduleinterval));
            return cachescheduleinterval;
        }

        public static int GetMetricsIntervalMinutes()
        {
            // Unlike the cache interval there is no default constant and no range check: a missing
            // key or value gives 0, an unparsable value also gives 0 because TryParse sets its out
            // value to 0 on failure, and negative numbers pass through unchanged.
            int metricsIntervalMinutes = 0;

            string serviceIntervalKey = "SendMetricsIntervalMinutes";

            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Path.Combine("SOFTWARE", "Box\\Box for Office"));

            if (registryKey != null)
            {
                object registryValue = registryKey.GetValue(serviceIntervalKey);
                if (registryValue != null)
                {
                    int.TryParse(registryValue.ToString(), out metricsIntervalMinutes);
                }
            }

            Logging.Log(string.Format("{0}:{1}", serviceIntervalKey, metricsIntervalMinutes));

            return metricsIntervalMinutes;
        }

        public static double DaysToKeepFilesInCache()
        {
            string daysToKeepFilesInCacheKey = "DaysToKeepFilesInCache";
            // Same clamp as the cache interval except that 0 is accepted, since only values below
            // 0 are rejected. Example with a default of 30: 0 gives 0, 7.5 gives 7.5 and 45 gives
            // 30. double.TryParse reads the text with the current culture's number format, so the
            // decimal separator that culture uses applies.
            double daysToKeepFilesInCache = Constants.DaysToKeepFilesInCache;
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Path.Combine("SOFTWARE", "Box\\Box for Office"));
            if (registryKey != null)
            {
                if (
                    (registryKey.GetValue(daysToKeepFilesInCacheKey) != null)
                    && (double.TryParse(registryKey.GetValue(daysToKeepFilesInCacheKey).ToString(), out double parsedDays))
                    )
                {
                    daysToKeepFilesInCache = parsedDays;
                    if (daysToKeepFilesInCache < 0 || daysToKeepFilesInCache > Constants.DaysToKeepFilesInCache)
                    {
                        Logging.LogInfo(string.Format("Found DaysToKeepFilesInCache: {0} is gratter than default value using default value: {1}", daysToKeepFilesInCache, Constants.DaysToKeepFilesInCache));
                        daysToKeepFilesInCache = Constants.DaysToKeepFilesInCache;
                    }
                }
            }
            Logging.Log(string.Format("{0}:{1}", daysToKeepFilesInCacheKey, daysToKeepFilesInCache));
            return daysToKeepFilesInCache;
        }

        public static void SetClosedSuccessfullyFlag(bool value, string product)
        {
            // The value name is the prefix plus product, so product Excel gives
            // ClosedSuccessfullyExcel. It goes under the current user's hive, where CreateSubKey
            // opens the key or creates it if missing; true is stored as DWORD 1 and false as 0,
            // and a failure is logged, not rethrown.
            var regKey = CommonFunctions.closedSuccessfullyFlagKeyName + product;
            try
            {
                string registryKey = Path.Combine("SOFTWARE", "Box\\Box for Office");
                RegistryKey registryCU = Registry.CurrentUser.CreateSubKey(registryKey);
                registryCU.SetValue(regKey, Convert.ToInt32(value), RegistryValueKind.DWord);
                Logging.Log(string.Format("ClosedSuccessfully Flag set to: {0}", value.ToString()), Logging.LogLevel.INFO);
            }
            catch (Exception ex)
            {
                
                Logging.Log(string.Format("ClosedSuccessfully Flag failed to be set: {0}", ex.ToString()), Logging.LogLevel.ERROR);
            }
        }

        public static bool AddInCrashedPreviously(string product)
        {
            // Reads the value SetClosedSuccessfullyFlag writes for the same product and reports a
            // crash only when it exists and is false: DWORD 0 gives true, 1 gives false, and a
            // missing key or value gives false. Data Convert.ToBoolean cannot read, such as a
            // string other than True or False, throws inside the try and also gives false.
            var regKey = CommonFunctions.closedSuccessfullyFlagKeyName + product;
            try
            {
                bool lastSessionCrashed = false;

                string registryKey = Path.Combine("SOFTWARE", "Box\\Box for Office");
                RegistryKey registry = Registry.CurrentUser.OpenSubKey(registryKey);
                if (registry != null && registry.GetValue(regKey) != null)
                {
                    lastSessionCrashed = !Convert.ToBoolean(registry.GetValue(regKey));
                }
                return lastSessionCrashed;
            }
            catch (Exception ex)
            {
                Logging.Log(string.Format("ClosedSuccessfully Flag read failed: {0}", ex.ToString()), Logging.LogLevel.ERROR);
                return false;
            }
        }

        public static bool IsEnabledInRegistry(string key, bool defaultValue)
        {
            // Reads a boolean from the local-machine settings key; when the lookup reports no
            // value, defaultValue comes back without logging, and only a value found in the
            // registry is logged.
            if (!RegistryUtils.GetLocalMachineSubKeyValue(@"Software\Box\Box for Office", key, out bool value))
            {
                return defaultValue;
            }

            Logging.Log($"{key} is set in registry to {value}", Logging.LogLevel.INFO);
            return value;
        }

        public static bool IsWebView2Enabled()
        {
            // Defaults to true, so WebView2 login stays on unless the registry sets
            // LoginWithWebView2 to false.
            return IsEnabledInRegistry("LoginWithWebView2", true);
        }
		
        public static bool IsAllowSSOUsingOSPrimaryAccountEnabled()
        {
            // Also defaults to true, so single sign-on with the OS primary account stays on unless
            // the registry turns it off.
            return IsEnabledInRegistry("WebView2AllowSingleSignOnUsingOSPrimaryAccount", true);
        }

        #endregion *** Events ***

        /// <summary>
        /// Prefix shared by the write and the read of the per-product flag; static field
        /// initializers run before any static method of the class executes, so both methods see it
        /// set.
        /// </summary>
        private static string closedSuccessfullyFlagKeyName = "ClosedSuccessfully";
    }
}
