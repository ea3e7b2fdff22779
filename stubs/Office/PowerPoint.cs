// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): presentations are real files, events are raised when the host acts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAlertLevel
    {
        ppAlertsNone,
        ppAlertsAll
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation,
        ppSaveAsTemplate,
        ppSaveAsShow,
        ppSaveAsAddIn,
        ppSaveAsOpenXMLPresentation,
        ppSaveAsOpenXMLPresentationMacroEnabled,
        ppSaveAsOpenXMLTemplate,
        ppSaveAsOpenXMLTemplateMacroEnabled,
        ppSaveAsOpenXMLShow,
        ppSaveAsOpenXMLShowMacroEnabled,
        ppSaveAsOpenXMLAddin,
        ppSaveAsXMLPresentation,
        ppSaveAsOpenDocumentPresentation,
        ppSaveAsStrictOpenXMLPresentation
    }

    public delegate void PresentationEventHandler(Presentation Pres);

    public delegate void PresentationCancelEventHandler(Presentation Pres, ref bool Cancel);

    public class Application
    {
        public Application()
        {
            Presentations = new Presentations(this);
        }

        internal OfficeThread Thread { get; } = new OfficeThread();

        public event PresentationEventHandler AfterPresentationOpen;
        public event PresentationEventHandler PresentationSave;
        public event PresentationCancelEventHandler PresentationBeforeClose;
        public event PresentationEventHandler PresentationClose;

        public Presentations Presentations { get; private set; }

        public string Version
        {
            // Always "16.0" in this stub, whereas PowerPoint reports the version that is actually
            // installed.
            get { return "16.0"; }
        }

        public PpAlertLevel DisplayAlerts { get; set; } = PpAlertLevel.ppAlertsAll;

        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();

        /// <summary>The presentation opened last that is still open.</summary>
        public Presentation ActivePresentation
        {
            get
            {
                if (Presentations.Count == 0)
                {
                    throw new COMException("No presentation is open.");
                }
                // PowerPoint instead returns the presentation in the active window, which need not
                // be the one opened last.
                return Presentations.Last;
            }
        }

        internal void RaiseAfterOpen(Presentation pres) => AfterPresentationOpen?.Invoke(pres);

        internal void RaiseSave(Presentation pres) => PresentationSave?.Invoke(pres);

        /// <summary>The user closes a presentation (host side): the add-ins may cancel; returns whether it closed.</summary>
        public bool Close(Presentation pres)
        {
            bool cancel = false;
            PresentationBeforeClose?.Invoke(pres, ref cancel);
            if (cancel)
            {
                return false;
            }
            PresentationClose?.Invoke(pres);
            Presentations.Remove(pres);
            return true;
        }
    }

    public class Presentations
    {
        private readonly Application _application;
        private readonly List<Presentation> _open = new List<Presentation>();

        internal Presentations(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return _open.Count; }
        }

        internal Presentation Last
        {
            get { return _open[_open.Count - 1]; }
        }

        /// <summary>Reads the file; the presentation becomes the active one.</summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            // ReadOnly, Untitled and WithWindow are ignored in this stub; PowerPoint honors each
            // of them.
            return _application.Thread.Run(() =>
            {
                var pres = new Presentation(_application, Path.IsPathRooted(FileName) ? FileName : Path.GetFullPath(FileName), Presentation.Io(() => File.ReadAllBytes(FileName)));
                _open.Add(pres);
                _application.RaiseAfterOpen(pres);
                return pres;
            });
        }

        internal void Remove(Presentation pres) => _open.Remove(pres);
    }

    public class Presentation
    {
        private readonly Application _application;

        internal Presentation(Application application, string fullName, byte[] content)
        {
            _application = application;
            FullName = fullName;
            Content = content;
        }

        public string FullName { get; private set; }

        public string Name
        {
            get { return System.IO.Path.GetFileName(FullName); }
        }

        public string Path
        {
            get { return System.IO.Path.GetDirectoryName(FullName); }
        }

        public MsoTriState Saved { get; set; } = MsoTriState.msoTrue;

        /// <summary>The presentation as it stands in the host (host side).</summary>
        public byte[] Content { get; private set; }

        /// <summary>The user changes the presentation (host side).</summary>
        public void Edit(byte[] added)
        {
            var content = new byte[Content.Length + added.Length];
            Content.CopyTo(content, 0);
            added.CopyTo(content, Content.Length);
            Content = content;
            Saved = MsoTriState.msoFalse;
        }

        public void Save()
        {
            Io(() => { File.WriteAllBytes(FullName, Content); return Content; });
            Saved = MsoTriState.msoTrue;
            // PresentationSave is raised here only after the file is written, whereas PowerPoint
            // raises it before the presentation is saved.
            _application.RaiseSave(this);
        }

        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored, so the same bytes are written
            // whatever format is asked for, unlike PowerPoint, which converts the file.
            Io(() => { File.WriteAllBytes(FileName, Content); return Content; });
            FullName = System.IO.Path.IsPathRooted(FileName) ? FileName : System.IO.Path.GetFullPath(FileName);
            Saved = MsoTriState.msoTrue;
            _application.RaiseSave(this);
        }

        /// <summary>Merges another version of the presentation: it must be readable, and leaves this one changed.</summary>
        public void Merge(string FileName)
        {
            // Only checks that the file can be read; the other file's content is never combined
            // into Content, as PowerPoint would do.
            Io(() => File.ReadAllBytes(FileName));
            Saved = MsoTriState.msoFalse;
        }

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
