// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): workbooks are real files, events are raised when the host acts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlAddIn,
        xlCSV,
        xlCSVMac,
        xlCSVMSDOS,
        xlCurrentPlatformText,
        xlDIF,
        xlExcel5,
        xlExcel8,
        xlExcel12,
        xlHtml,
        xlOpenDocumentSpreadsheet,
        xlOpenXMLAddIn,
        xlOpenXMLStrictWorkbook,
        xlOpenXMLTemplate,
        xlOpenXMLTemplateMacroEnabled,
        xlOpenXMLWorkbook,
        xlOpenXMLWorkbookMacroEnabled,
        xlSYLK,
        xlTemplate,
        xlTextMac,
        xlTextMSDOS,
        xlTextPrinter,
        xlUnicodeText,
        xlWebArchive,
        xlXMLSpreadsheet
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange
    }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);

    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        internal OfficeThread Thread { get; } = new OfficeThread();

        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;

        public Workbooks Workbooks { get; private set; }

        public string Version
        {
            get { return Thread.Run(() => "16.0"); }
        }

        public bool DisplayAlerts { get; set; } = true;

        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();

        /// <summary>The workbook opened last that is still open; null when none is.</summary>
        public Workbook ActiveWorkbook
        {
            get { return Thread.Run(() => Workbooks.Count == 0 ? null : Workbooks.Last); }
        }

        internal void RaiseActivate(Workbook wb) => WorkbookActivate?.Invoke(wb);

        internal void RaiseAfterSave(Workbook wb) => WorkbookAfterSave?.Invoke(wb, true);

        /// <summary>The user closes a workbook (host side): the add-ins may cancel; returns whether it closed. The one left active is activated.</summary>
        public bool Close(Workbook wb) => Thread.Run(() =>
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(wb, ref cancel);
            if (cancel)
            {
                return false;
            }
            Workbooks.Remove(wb);
            if (ActiveWorkbook != null)
            {
                RaiseActivate(ActiveWorkbook);
            }
            return true;
        });
    }

    public class Workbooks
    {
        private readonly Application _application;
        private readonly List<Workbook> _open = new List<Workbook>();
        private int _added;

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return _application.Thread.Run(() => _open.Count); }
        }

        internal Workbook Last
        {
            get { return _open[_open.Count - 1]; }
        }

        /// <summary>Reads the file; the workbook becomes the active one.</summary>
        public Workbook Open(string Filename)
        {
            return _application.Thread.Run(() => Activate(new Workbook(_application, Workbook.Full(Filename), Workbook.Io(() => File.ReadAllBytes(Filename)))));
        }

        /// <summary>A new empty workbook that was never saved: its full name is its title only.</summary>
        public Workbook Add()
        {
            return _application.Thread.Run(() => Activate(new Workbook(_application, "Book" + ++_added, new byte[0])));
        }

        private Workbook Activate(Workbook wb)
        {
            _open.Add(wb);
            _application.RaiseActivate(wb);
            return wb;
        }

        internal void Remove(Workbook wb) => _open.Remove(wb);
    }

    public interface _Workbook
    {
        void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local);
    }

    public class Workbook : _Workbook
    {
        private readonly Application _application;

        internal Workbook(Application application, string fullName, byte[] content)
        {
            _application = application;
            FullName = fullName;
            Content = content;
        }

        private string _fullName;

        public string FullName
        {
            get { return _application.Thread.Run(() => _fullName); }
            private set { _fullName = value; }
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(FullName); }
        }

        public bool Saved { get; set; } = true;

        /// <summary>The workbook as it stands in the host (host side).</summary>
        public byte[] Content { get; private set; }

        /// <summary>The user changes the workbook (host side).</summary>
        public void Edit(byte[] added)
        {
            var content = new byte[Content.Length + added.Length];
            Content.CopyTo(content, 0);
            added.CopyTo(content, Content.Length);
            Content = content;
            Saved = false;
        }

        /// <summary>Writes the workbook to its file; one never saved has none and must be saved as.</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(FullName)))
            {
                throw new COMException(FullName + " has never been saved.");
            }
            Write(FullName);
        }

        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            Write((string)Filename);
        }

        /// <summary>Merges another version of the workbook: it must be readable, and leaves this one changed.</summary>
        public void MergeWorkbook(object Filename) => _application.Thread.Run(() =>
        {
            Io(() => File.ReadAllBytes((string)Filename));
            Saved = false;
        });

        /// <summary>Closes the workbook as the host does (its add-ins are asked first); changes are not saved.</summary>
        public void Close(object SaveChanges = null)
        {
            _application.Close(this);
        }

        private void Write(string fileName)
        {
            Io(() => { File.WriteAllBytes(fileName, Content); return Content; });
            FullName = Full(fileName);
            Saved = true;
            _application.RaiseAfterSave(this);
        }

        /// <summary>The path as the caller wrote it when it is rooted (the add-in compares it with the paths it made), else made full.</summary>
        internal static string Full(string path) => System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.GetFullPath(path);

        /// <summary>Office reports every failure to its callers as a COMException.</summary>
        internal static byte[] Io(Func<byte[]> io)
        {
            try
            {
                return io();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new COMException(ex.Message, ex);
            }
        }
    }
}
