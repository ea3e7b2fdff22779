// Stand-in for Word's object model (Microsoft.Office.Interop.Word): documents are real files, events are raised when the host acts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel
    {
        wdAlertsNone,
        wdAlertsMessageBox
    }

    public enum WdSaveFormat
    {
        wdFormatDocument,
        wdFormatTemplate,
        wdFormatText,
        wdFormatRTF,
        wdFormatHTML,
        wdFormatWebArchive,
        wdFormatFilteredHTML,
        wdFormatXML,
        wdFormatXMLDocument,
        wdFormatXMLDocumentMacroEnabled,
        wdFormatXMLTemplate,
        wdFormatXMLTemplateMacroEnabled,
        wdFormatFlatXML,
        wdFormatStrictOpenXMLDocument,
        wdFormatOpenDocumentText
    }

    public enum WdMergeTarget
    {
        wdMergeTargetCurrent
    }

    public delegate void DocumentChangeEventHandler();

    public delegate void DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public delegate void DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);

    public class Application
    {
        public Application()
        {
            Documents = new Documents(this);
        }

        internal OfficeThread Thread { get; } = new OfficeThread();

        /// <summary>A document was opened, or closed so that another one (or none) is active.</summary>
        public event DocumentChangeEventHandler DocumentChange;
        public event DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public event DocumentBeforeSaveEventHandler DocumentBeforeSave;

        public Documents Documents { get; private set; }

        public string Version
        {
            get { return Thread.Run(() => "16.0"); }
        }

        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsMessageBox;

        /// <summary>The extension of new documents' format; empty for the default document format.</summary>
        public string DefaultSaveFormat { get; } = string.Empty;

        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();

        /// <summary>The document opened last that is still open.</summary>
        public Document ActiveDocument
        {
            get
            {
                return Thread.Run(() =>
                {
                    if (Documents.Count == 0)
                    {
                        throw new COMException("No document is open.");
                    }
                    return Documents.Last;
                });
            }
        }

        internal void RaiseChange() => DocumentChange?.Invoke();

        /// <summary>Asks the add-ins before a save; false when one cancelled it.</summary>
        internal bool RaiseBeforeSave(Document doc, bool saveAsUI)
        {
            bool cancel = false;
            DocumentBeforeSave?.Invoke(doc, ref saveAsUI, ref cancel);
            return !cancel;
        }

        /// <summary>The user closes a document (host side): the add-ins may cancel; returns whether it closed.</summary>
        public bool Close(Document doc) => Thread.Run(() =>
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(doc, ref cancel);
            if (cancel)
            {
                return false;
            }
            Documents.Remove(doc);
            RaiseChange();
            return true;
        });
    }

    public class Documents
    {
        private readonly Application _application;
        private readonly List<Document> _open = new List<Document>();

        internal Documents(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return _application.Thread.Run(() => _open.Count); }
        }

        internal Document Last
        {
            get { return _open[_open.Count - 1]; }
        }

        /// <summary>Reads the file; the document becomes the active one. Only the file name is used.</summary>
        public Document Open(ref object fileName, ref object confirmConversions, ref object readOnly, ref object addToRecentFiles,
            ref object passwordDocument, ref object passwordTemplate, ref object revert, ref object writePasswordDocument,
            ref object writePasswordTemplate, ref object format, ref object encoding, ref object visible, ref object openAndRepair,
            ref object documentDirection, ref object noEncodingDialog, ref object xmlTransform)
        {
            return Open((string)fileName);
        }

        /// <summary>The user opens a file (host side).</summary>
        public Document Open(string fileName) => _application.Thread.Run(() =>
        {
            var doc = new Document(_application, Document.Full(fileName), Document.Io(() => File.ReadAllBytes(fileName)));
            _open.Add(doc);
            _application.RaiseChange();
            return doc;
        });

        internal void Remove(Document doc) => _open.Remove(doc);
    }

    public class Document
    {
        private readonly Application _application;

        internal Document(Application application, string fullName, byte[] content)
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
            get { return Path.GetFileName(FullName); }
        }

        public bool Saved { get; set; } = true;

        /// <summary>The document as it stands in the host (host side).</summary>
        public byte[] Content { get; private set; }

        /// <summary>The user changes the document (host side).</summary>
        public void Edit(byte[] added)
        {
            var content = new byte[Content.Length + added.Length];
            Content.CopyTo(content, 0);
            added.CopyTo(content, Content.Length);
            Content = content;
            Saved = false;
        }

        public void Save()
        {
            if (_application.RaiseBeforeSave(this, false))
            {
                Io(() => { File.WriteAllBytes(FullName, Content); return Content; });
                Saved = true;
            }
        }

        /// <summary>Writes the document under a new name, which it takes; only the file name is used, every format is written as it stands.</summary>
        public void SaveAs(ref object fileName, ref object fileFormat, ref object missing1, ref object missing2, ref object lockComments,
            ref object missing3, ref object addToRecentFiles, ref object missing4, ref object missing5, ref object missing6,
            ref object missing7, ref object missing8, ref object missing9, ref object missing10, ref object missing11, ref object missing12)
        {
            SaveAs((string)fileName);
        }

        /// <summary>The user saves the document under a new name (host side).</summary>
        public void SaveAs(string fileName)
        {
            if (_application.RaiseBeforeSave(this, true))
            {
                Io(() => { File.WriteAllBytes(fileName, Content); return Content; });
                FullName = Full(fileName);
                Saved = true;
            }
        }

        /// <summary>Merges another version of the document: it must be readable, and leaves this one changed.</summary>
        public void Merge(string fileName, ref object mergeTarget, ref object missing1, ref object missing2, ref object missing3) => _application.Thread.Run(() =>
        {
            Io(() => File.ReadAllBytes(fileName));
            Saved = false;
        });

        /// <summary>A rooted path is kept as the caller wrote it (the add-in looks its documents up by that name).</summary>
        internal static string Full(string path) => Path.IsPathRooted(path) ? path : Path.GetFullPath(path);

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
