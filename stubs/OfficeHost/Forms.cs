// Stand-in for the user at the add-in's dialogs: finds the open WinForms windows and acts on their controls by name, on the host's UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using WinForms = System.Windows.Forms;

namespace Stubs
{
    public partial class OfficeHost
    {
        /// <summary>How many acts are still waiting in a dialog they opened.</summary>
        private int _detached;

        /// <summary>The dialogs now open (shown with ShowDialog), last opened last.</summary>
        private List<WinForms.Form> Dialogs() => WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(f => f.Modal && f.Visible).ToList();

        /// <summary>
        /// Runs work on the UI thread; when it opens a dialog that stays open (1.5 s: not a progress or sign-in window that
        /// closes by itself), returns with default(T) (printing the dialog) and leaves the work waiting in the dialog,
        /// printing its result or error once it ends.
        /// </summary>
        private T Act<T>(Func<T> work)
        {
            if (!_ui.InvokeRequired) return work();
            var before = Ui(Dialogs);
            var done = new ManualResetEventSlim();
            var detached = false;
            T result = default(T);
            Exception error = null;
            _ui.BeginInvoke(new Action(() =>
            {
                try { result = work(); }
                catch (Exception ex) { error = ex is TargetInvocationException ? ex.InnerException : ex; }
                lock (done)
                {
                    done.Set();
                    if (detached) Interlocked.Decrement(ref _detached);
                    if (detached) Console.WriteLine(error != null ? "error: " + error.Message : "done: " + result);
                    if (detached && error != null) Console.Error.WriteLine(error);
                }
            }));
            var open = DateTime.MaxValue;
            while (!done.Wait(100))
            {
                var dialog = Ui(Dialogs).Except(before).LastOrDefault();
                open = dialog == null ? DateTime.MaxValue : open == DateTime.MaxValue ? DateTime.Now : open;
                var title = dialog == null ? null : Ui(() => dialog.Text);
                lock (done)
                {
                    if (dialog != null && !done.IsSet && DateTime.Now - open > TimeSpan.FromSeconds(1.5))
                    {
                        detached = true;
                        Interlocked.Increment(ref _detached);
                        Console.WriteLine($"dialog {dialog.Name}: {title}");
                        return default(T);
                    }
                }
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>The control of that name in the open forms, the last opened form first.</summary>
        private WinForms.Control Find(string name)
        {
            IEnumerable<WinForms.Control> All(WinForms.Control c) => new[] { c }.Concat(c.Controls.Cast<WinForms.Control>().SelectMany(All));
            return WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(f => f.Visible).Reverse().SelectMany(All).FirstOrDefault(c => c.Name == name)
                ?? throw new ArgumentException("no control " + name);
        }

        /// <summary>What a control shows: a list's rows (columns by tabs), a box's items, else its text.</summary>
        public IList<string> Items(string name) => Ui(() =>
        {
            var c = Find(name);
            switch (c)
            {
                case WinForms.ListView l: return l.Items.Cast<WinForms.ListViewItem>().Select(i => string.Join("\t", i.SubItems.Cast<WinForms.ListViewItem.ListViewSubItem>().Select(s => s.Text)) + (i.Selected ? "\tselected" : "")).ToList();
                case WinForms.ComboBox b: return b.Items.Cast<object>().Select(i => b.GetItemText(i) + (Equals(i, b.SelectedItem) ? "\tselected" : "")).ToList();
                case WinForms.CheckBox k: return new List<string> { k.Text + "\t" + (k.Checked ? "checked" : "unchecked") + (k.Enabled ? "" : "\tdisabled") };
                default: return new List<string> { c.Text + (c.Enabled ? "" : "\tdisabled") + (c.Visible ? "" : "\thidden") };
            }
        });

        /// <summary>The user clicks a button, link or check box.</summary>
        public void Click(string name) => Act(() =>
        {
            var c = Find(name);
            if (!c.Enabled || !c.Visible) throw new InvalidOperationException(name + " is not enabled");
            switch (c)
            {
                case WinForms.LinkLabel l: return Call(l, "OnLinkClicked", new WinForms.LinkLabelLinkClickedEventArgs(l.Links.Count > 0 ? l.Links[0] : null));
                case WinForms.CheckBox k: k.Checked = !k.Checked; return null;
                case WinForms.Button b: b.PerformClick(); return null;
                default: return Call(c, "OnClick", EventArgs.Empty);
            }
        });

        /// <summary>The user picks the row or item showing that text (a list view row by its first column).</summary>
        public void Select(string name, string text) => Act(() =>
        {
            var c = Find(name);
            if (c is WinForms.ListView l)
            {
                var item = l.Items.Cast<WinForms.ListViewItem>().FirstOrDefault(i => i.Text == text) ?? throw new ArgumentException("no row " + text);
                l.SelectedItems.Clear();
                item.Selected = item.Focused = true;
            }
            else if (c is WinForms.ComboBox b)
            {
                b.SelectedItem = b.Items.Cast<object>().FirstOrDefault(i => b.GetItemText(i) == text) ?? throw new ArgumentException("no item " + text);
            }
            return 0;
        });

        /// <summary>The user types text into a box (a date picker takes a date).</summary>
        public void Type(string name, string text) => Act(() =>
        {
            var c = Find(name);
            if (c is WinForms.DateTimePicker d) d.Value = DateTime.Parse(text);
            else c.Text = text;
            return 0;
        });

        /// <summary>
        /// Calls a control's own method by name (an event raiser such as OnItemActivate or OnColumnClick, or a handler):
        /// the values fill its simple parameters, an EventArgs parameter is built from the remaining values, a sender is null.
        /// </summary>
        public object Invoke(string name, string method, params string[] values) => Act(() => Call(Find(name), method, values));

        private static object Call(object target, string name, params object[] values)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).First(m => m.Name == name);
            var queue = new Queue<object>(values);
            var args = method.GetParameters().Select(p =>
            {
                if (p.ParameterType == typeof(object)) return null;
                if (queue.Count > 0 && p.ParameterType.IsInstanceOfType(queue.Peek())) return queue.Dequeue();
                if (typeof(EventArgs).IsAssignableFrom(p.ParameterType))
                {
                    var ctor = p.ParameterType.GetConstructors().FirstOrDefault(k => k.GetParameters().Length == queue.Count);
                    return ctor == null ? EventArgs.Empty : ctor.Invoke(ctor.GetParameters().Select(k => ConvertTo(queue.Dequeue(), k.ParameterType)).ToArray());
                }
                return queue.Count == 0 ? null : ConvertTo(queue.Dequeue(), p.ParameterType);
            }).ToArray();
            return method.Invoke(target, args);
        }

        private static object ConvertTo(object value, Type type) => type.IsEnum ? Enum.Parse(type, (string)value) : System.Convert.ChangeType(value, type);

        /// <summary>Waits (up to 30 s) until the control (else the ribbon control of that id) shows a row or text containing that text, or until a dialog of that name is open (no name: until no dialog is open and every act has ended).</summary>
        public void Wait(string name, string text)
        {
            for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
            {
                if (name == null ? _detached == 0 && Ui(() => Dialogs().Count == 0) : Ui(() => Dialogs().Any(f => f.Name == name)) && string.IsNullOrEmpty(text)) return;
                try
                {
                    if (!string.IsNullOrEmpty(text) && Items(name).Any(i => i.Contains(text))) return;
                }
                catch (ArgumentException)
                {
                    Invalidate();
                    if (Controls().Any(c => c.Id == name && c.ToString().Contains(text))) return;
                }
            }
            throw new TimeoutException("waited for " + name + " " + text);
        }

        /// <summary>The dialog commands: forms, items, click, pick, type, invoke, wait, settle (no dialog open, every act ended); echo marks a place in the output.</summary>
        private static bool FormCommand(OfficeHost host, string command, string rest)
        {
            var words = rest.Split(new[] { ' ' }, 2);
            var value = words.Length > 1 ? words[1] : string.Empty;
            switch (command)
            {
                case "forms": host.Ui(() => WinForms.Application.OpenForms.Cast<WinForms.Form>().Where(f => f.Visible).ToList()).ForEach(f => Console.WriteLine($"{f.Name}\t{host.Ui(() => f.Text)}")); break;
                case "items": host.Items(words[0]).ToList().ForEach(Console.WriteLine); break;
                case "click": host.Click(words[0]); break;
                case "pick": host.Select(words[0], value); break;
                case "type": host.Type(words[0], value); break;
                case "invoke": var v = value.Split(' '); host.Invoke(words[0], v[0], v.Skip(1).ToArray()); break;
                case "wait": host.Wait(words[0], value); break;
                case "echo": Console.WriteLine(rest); break;
                case "settle": host.Wait(null, null); break;
                default: return false;
            }
            return true;
        }
    }
}
