// Stand-in for Outlook itself (the mail host's part of OfficeHost): its windows with their ribbons, and the user's mail acts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Stubs
{
    public partial class OfficeHost
    {
        private Outlook.Application _outlook;
        private readonly List<Outlook.MailItem> _received = new List<Outlook.MailItem>();
        private object _window;

        public Outlook.Application OutlookApplication => _outlook;

        /// <summary>The window whose ribbon is shown and pressed: the explorer or an inspector.</summary>
        public object Window => _window;

        /// <summary>The active mail window's item, or null when the explorer is shown.</summary>
        public Outlook.MailItem Mail => (_window as Outlook.Inspector)?.CurrentItem as Outlook.MailItem;

        /// <summary>The user writes a new mail: its window opens with the compose ribbon.</summary>
        public Outlook.MailItem NewMail() => Ui(() =>
        {
            var mail = new Outlook.MailItem(_outlook, false, Guid.NewGuid().ToString("N"));
            ShowWindow(_outlook.Display(mail));
            return mail;
        });

        /// <summary>A mail arrives with the given files attached; its window opens with the read ribbon.</summary>
        public Outlook.MailItem Receive(params string[] paths) => Ui(() =>
        {
            var mail = new Outlook.MailItem(_outlook, true, Guid.NewGuid().ToString("N"));
            foreach (var path in paths)
            {
                mail.Attachments.Add(path);
            }
            _received.Add(mail);
            ShowWindow(_outlook.Display(mail));
            return mail;
        });

        /// <summary>The user attaches a file to the active mail; null when an add-in took it instead.</summary>
        public Outlook.Attachment Attach(string path) => Ui(() => Mail.Attachments.Add(path));

        /// <summary>The user sends the active mail; false when an add-in cancelled.</summary>
        public bool Send() => Ui(() =>
        {
            var mail = Mail;
            mail.Send();
            ShowWindow(_outlook.ActiveInspector() ?? (object)_outlook.ActiveExplorer());
            return mail.Sent;
        });

        /// <summary>The user closes the active mail window; false when an add-in cancelled.</summary>
        public bool CloseMail() => Ui(() =>
        {
            if (!_outlook.Close((Outlook.Inspector)_window))
            {
                return false;
            }
            ShowWindow(_outlook.ActiveInspector() ?? (object)_outlook.ActiveExplorer());
            return true;
        });

        /// <summary>The user selects received mails (numbered from 1) in the main window, which is shown.</summary>
        public void Select(params int[] numbers) => Select(numbers.Select(n => _received[n - 1]).ToArray());

        public void Select(params Outlook.MailItem[] mails) => Ui(() =>
        {
            _outlook.ActiveExplorer().Select(mails);
            ShowWindow(_outlook.ActiveExplorer());
            return 0;
        });

        /// <summary>The user selects attachments (numbered from 1) of the active mail in its window, as before right-clicking them.</summary>
        public void SelectAttachments(params int[] numbers) => Ui(() =>
        {
            ((Outlook.Inspector)_window).AttachmentSelection.Select(numbers.Select(n => Mail.Attachments[n]));
            return 0;
        });

        /// <summary>Shows a window and the ribbon Outlook gives it: the explorer's, or a compose or read ribbon.</summary>
        private void ShowWindow(object window)
        {
            _window = window;
            var mail = (window as Outlook.Inspector)?.CurrentItem as Outlook.MailItem;
            var ribbonId = mail == null ? "Microsoft.Outlook.Explorer" : mail.Sent ? "Microsoft.Outlook.Mail.Read" : "Microsoft.Outlook.Mail.Compose";
            _ribbonXml = XDocument.Parse(_ribbon.GetCustomUI(ribbonId));
            _controls = null;
        }

        /// <summary>The mail acts typed on standard input; false when the command is not one of them.</summary>
        private static bool OutlookCommand(OfficeHost host, string command, string rest)
        {
            var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "newmail": host.NewMail(); break;
                case "receive": host.Receive(words); Console.WriteLine("mail " + host._received.Count); break;
                // These may wait in the add-in's dialogs: their outcome is printed once they end.
                case "attach": host.Act(() => { Console.WriteLine(host.Attach(rest) != null ? "attached" : "not attached"); return 0; }); break;
                case "send": host.Act(() => { Console.WriteLine(host.Send() ? "sent" : "not sent"); return 0; }); break;
                case "closemail": host.Act(() => { Console.WriteLine(host.CloseMail() ? "closed" : "still open"); return 0; }); break;
                case "select": host.Select(words.Select(int.Parse).ToArray()); break;
                case "selectattachments": host.SelectAttachments(words.Select(int.Parse).ToArray()); break;
                case "body": Console.WriteLine(host.Mail.BodyFormat == Outlook.OlBodyFormat.olFormatHTML ? host.Mail.HTMLBody : host.Mail.Body); break;
                case "attachments": foreach (Outlook.Attachment a in host.Mail.Attachments) Console.WriteLine(a.Index + "\t" + a.FileName); break;
                default: return false;
            }
            Console.WriteLine("window " + (host.Mail == null ? "explorer" : host.Mail.Sent ? "read" : "compose"));
            return true;
        }
    }
}
