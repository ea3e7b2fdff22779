// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): mails, inspectors, the explorer and attachments held in memory, attachment files real; events are raised when the host acts; Box.OutLook_AddIn.Marshal stands in for COM release on these objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3
    }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public delegate void ItemEvents_10_BeforeAttachmentAddEventHandler(Attachment Attachment, ref bool Cancel);

    public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_BeforeAttachmentAddEventHandler BeforeAttachmentAdd;

        event ItemEvents_10_CloseEventHandler Close;
    }

    public class Application
    {
        private readonly List<Inspector> _open = new List<Inspector>();
        private readonly Explorer _explorer;

        /// <summary>Made on the host's UI thread, where Outlook's objects live.</summary>
        public Application()
        {
            Inspectors = new Inspectors();
            _explorer = new Explorer();
        }

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        public Inspectors Inspectors { get; private set; }

        public string Version
        {
            get { return "16.0"; }
        }

        /// <summary>The mail window opened last that is still open, or null.</summary>
        public Inspector ActiveInspector() => _open.LastOrDefault();

        /// <summary>The main window.</summary>
        public Explorer ActiveExplorer() => _explorer;

        /// <summary>The user opens a mail in its own window (host side): the add-ins hear of the new inspector.</summary>
        public Inspector Display(MailItem item)
        {
            var inspector = new Inspector(item);
            item.Inspector = inspector;
            _open.Add(inspector);
            Inspectors.RaiseNewInspector(inspector);
            return inspector;
        }

        /// <summary>The user closes a mail window (host side): the item's Close handlers may cancel; returns whether it closed.</summary>
        public bool Close(Inspector inspector)
        {
            // The window being closed is the active one while its handlers run.
            _open.Remove(inspector);
            _open.Add(inspector);
            if (!inspector.Item.RaiseClose())
            {
                return false;
            }
            Remove(inspector);
            return true;
        }

        /// <summary>ItemSend handlers may cancel; a sent mail's window closes.</summary>
        internal bool Send(MailItem item)
        {
            bool cancel = false;
            Raise(ItemSend, h => h(item, ref cancel));
            if (cancel)
            {
                return false;
            }
            item.Sent = true;
            if (item.Inspector != null)
            {
                Remove(item.Inspector);
            }
            return true;
        }

        /// <summary>As COM marshals a call from another thread to Outlook's UI thread: it runs there, once that thread takes messages.</summary>
        internal OfficeThread Thread { get; } = new OfficeThread();

        /// <summary>Calls each handler in turn; as in Office, a handler that throws is reported (standard error) and the act goes on.</summary>
        internal static void Raise<T>(T handlers, Action<T> call) where T : class
        {
            foreach (Delegate handler in (handlers as Delegate)?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    call((T)(object)handler);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("event handler " + handler.Method.Name + ": " + ex.Message);
                }
            }
        }

        private void Remove(Inspector inspector)
        {
            _open.Remove(inspector);
            inspector.Item.Inspector = null;
        }
    }

    public class Inspectors
    {
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        internal void RaiseNewInspector(Inspector inspector) => Application.Raise(NewInspector, h => h(inspector));
    }

    /// <summary>The window of one mail.</summary>
    public class Inspector
    {
        internal Inspector(MailItem item)
        {
            Item = item;
            CurrentItem = item;
            AttachmentSelection = new AttachmentSelection();
        }

        internal MailItem Item { get; private set; }

        public dynamic CurrentItem { get; private set; }

        public AttachmentSelection AttachmentSelection { get; private set; }
    }

    /// <summary>The main window: the mails selected in the list and the attachments selected in the reading pane.</summary>
    public class Explorer
    {
        internal Explorer()
        {
            Selection = new Selection();
            AttachmentSelection = new AttachmentSelection();
        }

        public Selection Selection { get; private set; }

        public AttachmentSelection AttachmentSelection { get; private set; }

        /// <summary>The user selects mails in the list (host side).</summary>
        public void Select(IEnumerable<object> items)
        {
            Selection.Items.Clear();
            Selection.Items.AddRange(items);
        }
    }

    public class Selection : IEnumerable
    {
        internal readonly List<object> Items = new List<object>();

        public int Count
        {
            get { return Items.Count; }
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class AttachmentSelection : IEnumerable
    {
        internal readonly List<Attachment> Items = new List<Attachment>();

        /// <summary>The user selects attachments, as before right-clicking them (host side).</summary>
        public void Select(IEnumerable<Attachment> attachments)
        {
            Items.Clear();
            Items.AddRange(attachments);
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class MailItem : ItemEvents_10_Event
    {
        private readonly Application _application;
        private ItemEvents_10_CloseEventHandler _close;

        /// <summary>A new mail (sent false) or a received one (host side).</summary>
        public MailItem(Application application, bool sent, string conversationIndex)
        {
            _application = application;
            Sent = sent;
            ConversationIndex = conversationIndex;
            _attachments = new Attachments(this);
        }

        public event ItemEvents_10_BeforeAttachmentAddEventHandler BeforeAttachmentAdd;

        event ItemEvents_10_CloseEventHandler ItemEvents_10_Event.Close
        {
            add { _close += value; }
            remove { _close -= value; }
        }

        private readonly Attachments _attachments;
        private OlBodyFormat _bodyFormat = OlBodyFormat.olFormatHTML;

        public Attachments Attachments => _application.Thread.Run(() => _attachments);

        public OlBodyFormat BodyFormat
        {
            get { return _application.Thread.Run(() => _bodyFormat); }
            set { _bodyFormat = value; }
        }

        public string HTMLBody { get; set; } = "<html><body></body></html>";

        public string Body { get; set; } = string.Empty;

        public string ConversationIndex { get; private set; }

        public bool Sent { get; internal set; }

        internal Application Owner => _application;

        public Inspector GetInspector
        {
            get { return Inspector ?? _application.Display(this); }
        }

        internal Inspector Inspector { get; set; }

        public void Send()
        {
            if (Sent)
            {
                throw new COMException("The item has already been sent.");
            }
            _application.Send(this);
        }

        internal bool RaiseBeforeAttachmentAdd(Attachment attachment)
        {
            bool cancel = false;
            Application.Raise(BeforeAttachmentAdd, h => h(attachment, ref cancel));
            return !cancel;
        }

        internal bool RaiseClose()
        {
            bool cancel = false;
            Application.Raise(_close, h => h(ref cancel));
            return !cancel;
        }
    }

    /// <summary>A mail's attachments, numbered from 1.</summary>
    public class Attachments : IEnumerable
    {
        private readonly MailItem _parent;
        private readonly List<Attachment> _items = new List<Attachment>();

        internal Attachments(MailItem parent)
        {
            _parent = parent;
        }

        public int Count
        {
            get { return _parent.Owner.Thread.Run(() => _items.Count); }
        }

        public Attachment this[int Index]
        {
            get { return _parent.Owner.Thread.Run(() => _items[Index - 1]); }
        }

        /// <summary>Attaches a copy of the file; BeforeAttachmentAdd handlers may cancel (then null).</summary>
        public Attachment Add(string Source)
        {
            var temporary = Path.Combine(Path.GetTempPath(), "outlook-attachments", Guid.NewGuid().ToString("N"), Path.GetFileName(Source));
            Directory.CreateDirectory(Path.GetDirectoryName(temporary));
            File.Copy(Source, temporary);
            var attachment = new Attachment(_parent, Path.GetFileName(Source), temporary);
            if (_parent.Sent || _parent.RaiseBeforeAttachmentAdd(attachment))
            {
                _items.Add(attachment);
                attachment.Index = _items.Count;
                return attachment;
            }
            return null;
        }

        internal void Remove(Attachment attachment)
        {
            _items.Remove(attachment);
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].Index = i + 1;
            }
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Attachment
    {
        private readonly MailItem _parent;
        private readonly string _temporaryFilePath;

        internal Attachment(MailItem parent, string fileName, string temporaryFilePath)
        {
            _parent = parent;
            _fileName = fileName;
            _temporaryFilePath = temporaryFilePath;
            PropertyAccessor = new PropertyAccessor(this);
        }

        private readonly string _fileName;

        public string FileName => _parent.Owner.Thread.Run(() => _fileName);

        public int Index { get; internal set; }

        public dynamic Parent => _parent.Owner.Thread.Run(() => _parent);

        public PropertyAccessor PropertyAccessor { get; private set; }

        /// <summary>The content id an HTML body refers to for an inline picture (host side).</summary>
        public string ContentId { get; set; }

        public string GetTemporaryFilePath() => _temporaryFilePath;

        internal Application Owner => _parent.Owner;

        public void SaveAsFile(string Path) => _parent.Owner.Thread.Run(() =>
        {
            try
            {
                File.Copy(_temporaryFilePath, Path, true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new COMException(ex.Message, ex);
            }
        });

        public void Delete() => _parent.Attachments.Remove(this);
    }

    /// <summary>The MAPI properties of an attachment that are kept here: attach flags, content id and attach method.</summary>
    public class PropertyAccessor
    {
        private readonly Attachment _attachment;

        internal PropertyAccessor(Attachment attachment)
        {
            _attachment = attachment;
        }

        public object GetProperty(string SchemaName) => _attachment.Owner.Thread.Run<object>(() =>
        {
            switch (SchemaName.Substring(SchemaName.LastIndexOf('/') + 1).ToLowerInvariant())
            {
                case "0x37140003": // attach flags: 4 when the attachment is shown inside the body
                    return string.IsNullOrEmpty(_attachment.ContentId) ? 0 : 4;
                case "0x3712001e": // content id
                    return _attachment.ContentId ?? string.Empty;
                case "0x37050003": // attach method: 1 by value
                    return 1;
                default:
                    throw new COMException("The property " + SchemaName + " is unknown or cannot be found.");
            }
        });
    }
}

namespace Box.OutLook_AddIn
{
    /// <summary>
    /// Stands in for COM release on the Outlook stand-in's objects: the mail add-in's Marshal.ReleaseComObject calls
    /// bind here (a type of the add-in's own namespace) and pass real COM wrappers on; the stand-in's objects hold no COM reference.
    /// </summary>
    public static class Marshal
    {
        public static int ReleaseComObject(object o) => System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;

        public static int FinalReleaseComObject(object o) => System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o) : 0;
    }
}
