// Stand-in for Office itself loading an add-in: starts it as VSTO does, shows its ribbon through its callbacks, presses its controls and acts as the user on documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Word = Microsoft.Office.Interop.Word;
using WinForms = System.Windows.Forms;

namespace Stubs
{
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        /// <summary>The window or selection the control was pressed in (Outlook's explorer, inspector or attachment selection).</summary>
        public object Context { get; set; }
    }

    public class ControlState
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public bool Visible { get; set; }
        public string Tip { get; set; }

        public override string ToString() => $"{Id}\t{(Visible ? "visible" : "hidden")}\t{Label}" + (string.IsNullOrEmpty(Tip) ? "" : "\t" + Tip);
    }

    /// <summary>
    /// One host with its own UI thread (message loop): every member runs there, as in Office, so
    /// the add-in's dialogs are real windows.
    /// </summary>
    public partial class OfficeHost : IServiceProvider, IRibbonUI, IDisposable
    {
        private readonly WinForms.Control _ui;
        private PowerPoint.Application _application;
        private Word.Application _word;
        private Excel.Application _excel;
        private IAddInEntry _addIn;
        private IRibbonExtensibility _ribbon;
        private XDocument _ribbonXml;
        private List<ControlState> _controls;

        public OfficeHost()
        {
            var ready = new ManualResetEventSlim();
            WinForms.Control ui = null;
            var thread = new Thread(() =>
            {
                ui = new WinForms.Control();
                ui.CreateControl();
                ready.Set();
                WinForms.Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            _ui = ui;
        }

        public PowerPoint.Application Application => _application;

        public Word.Application WordApplication => _word;

        public Excel.Application ExcelApplication => _excel;

        /// <summary>Starts the add-in as the runtime does: Initialize, its ribbon object, Startup, then the ribbon XML and its onLoad.</summary>
        public void Load(string kind, string addInPath) => Ui(() =>
        {
            if (kind == "excel")
            {
                _excel = new Excel.Application();
            }
            else if (kind == "word")
            {
                _word = new Word.Application();
            }
            else if (kind == "powerpoint")
            {
                _application = new PowerPoint.Application();
            }
            else if (kind == "outlook")
            {
                _outlook = new Microsoft.Office.Interop.Outlook.Application();
            }
            else
            {
                throw new NotSupportedException("host " + kind);
            }
            var folder = Path.GetDirectoryName(Path.GetFullPath(addInPath));
            // The add-in and its dependencies are loaded into the host's own AppDomain here,
            // whereas the VSTO runtime gives each add-in a separate AppDomain.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var type = Assembly.LoadFrom(addInPath).GetTypes().Single(t => t.IsDefined(typeof(StartupObjectAttribute), false));
            _addIn = (IAddInEntry)Activator.CreateInstance(type, _excel != null ? new Microsoft.Office.Tools.Excel.ExcelAddInFactory() : _outlook != null ? new Microsoft.Office.Tools.Outlook.OutlookAddInFactory() : _word != null ? new Microsoft.Office.Tools.Word.WordAddInFactory() : new AddInFactory(), (IServiceProvider)this);
            _addIn.Initialize();
            _ribbon = _addIn.CreateRibbonExtensibilityObject();
            _addIn.InitializeDataBindings();
            _addIn.FinishInitialization();
            if (_ribbon != null)
            {
                _ribbonXml = XDocument.Parse(_ribbon.GetCustomUI(_excel != null ? "Microsoft.Excel.Workbook" : _outlook != null ? "Microsoft.Outlook.Explorer" : _word != null ? "Microsoft.Word.Document" : "Microsoft.PowerPoint.Presentation"));
                var onLoad = (string)_ribbonXml.Root.Attribute("onLoad");
                if (onLoad != null)
                {
                    Call(onLoad, this);
                }
                _window = _outlook?.ActiveExplorer();
            }
            return 0;
        });

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(_application) ? _application : serviceType.IsInstanceOfType(_word) ? _word : serviceType.IsInstanceOfType(_excel) ? _excel : serviceType.IsInstanceOfType(_outlook) ? _outlook : (object)null;

        /// <summary>Office asks the callbacks again the next time the ribbon is shown.</summary>
        public void Invalidate() => _controls = null;

        /// <summary>The ribbon's controls as shown: label and visibility from their callbacks (a hidden parent hides its children).</summary>
        public IList<ControlState> Controls() => Ui(() => _controls ?? (_controls = ReadControls(_ribbonXml.Root, true).ToList()));

        /// <summary>The user opens the backstage view: its onShow callback.</summary>
        public void Show() => Act(() =>
        {
            var onShow = _ribbonXml.Root.Descendants().Select(e => (string)e.Attribute("onShow")).FirstOrDefault(a => a != null);
            // onShow gets null as its context in this stub, whereas Office passes the window the
            // backstage view opened in.
            return onShow == null ? null : Call(onShow, new object[] { null });
        });

        /// <summary>Presses a control: its onAction, with the control and any further values its callback takes.</summary>
        public void Press(string id, params string[] values) => Act(() =>
        {
            var element = _ribbonXml.Root.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id)
                ?? throw new ArgumentException("no control " + id);
            var onAction = (string)element.Attribute("onAction") ?? throw new ArgumentException(id + " has no onAction");
            // Outside Outlook, _window is null, so the control's Context stays null here, while
            // Office passes the active window.
            return Call(onAction, new object[] { new RibbonControl(id) { Context = _window } }.Concat(values).ToArray());
        });

        public PowerPoint.Presentation Open(string path) => Ui(() => _application.Presentations.Open(path));

        public Word.Document OpenDocument(string path) => Ui(() => _word.Documents.Open(path));

        public Excel.Workbook OpenWorkbook(string path) => Ui(() => _excel.Workbooks.Open(path));

        public void Edit(string text) => Ui(() => { var added = Encoding.UTF8.GetBytes(text + "\n"); if (_excel != null) _excel.ActiveWorkbook.Edit(added); else if (_word != null) _word.ActiveDocument.Edit(added); else _application.ActivePresentation.Edit(added); return 0; });

        public void Save() => Act(() => Command("FileSave", () => { if (_excel != null) _excel.ActiveWorkbook.Save(); else if (_word != null) _word.ActiveDocument.Save(); else _application.ActivePresentation.Save(); }));

        public void SaveAs(string path) => Act(() => Command("FileSaveAs", () => { if (_excel != null) _excel.ActiveWorkbook.SaveAs(path); else if (_word != null) _word.ActiveDocument.SaveAs(path); else _application.ActivePresentation.SaveAs(path, PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentation, MsoTriState.msoFalse); }));

        /// <summary>Closes the active presentation or workbook; false when the add-in cancelled, null while the add-in asks in a dialog.</summary>
        public bool? Close() => Act<bool?>(() => _excel != null ? _excel.Close(_excel.ActiveWorkbook) : _word != null ? _word.Close(_word.ActiveDocument) : _application.Close(_application.ActivePresentation));

        /// <summary>Closes every presentation (stops when one stays open), then shuts the add-in down.</summary>
        public bool Quit() => Act(() =>
        {
            while (_outlook == null && (_excel != null ? _excel.Workbooks.Count : _word != null ? _word.Documents.Count : _application.Presentations.Count) > 0)
            {
                if (Close() != true)
                {
                    return false;
                }
            }
            _addIn.Shutdown();
            return true;
        });

        public void Dispose() => _ui.BeginInvoke(new Action(WinForms.Application.ExitThread));

        /// <summary>A built-in command the ribbon may take over (command idMso): its onAction runs first and may cancel the default.</summary>
        private object Command(string idMso, Action builtIn)
        {
            var command = _ribbonXml?.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "command" && (string)e.Attribute("idMso") == idMso);
            var onAction = (string)command?.Attribute("onAction");
            var args = new object[] { new RibbonControl(idMso), false };
            if (onAction != null)
            {
                Call(onAction, args);
            }
            if (!(bool)args[1])
            {
                builtIn();
            }
            return null;
        }

        private IEnumerable<ControlState> ReadControls(XElement parent, bool parentVisible)
        {
            foreach (var element in parent.Elements())
            {
                var id = (string)element.Attribute("id");
                // Only visibility, label and screentip are read here; Office also asks getEnabled,
                // images and the other get callbacks.
                var visible = parentVisible && Read(element, "getVisible", "visible", id, v => (bool)v, s => s != "false");
                if (id != null)
                {
                    yield return new ControlState { Id = id, Visible = visible, Label = Read(element, "getLabel", "label", id, v => (string)v, s => s), Tip = Read(element, "getScreentip", "screentip", id, v => (string)v, s => s) };
                }
                foreach (var child in ReadControls(element, visible))
                {
                    yield return child;
                }
            }
        }

        /// <summary>A property from its callback, else from its attribute; a failing callback is reported and the attribute used, as Office does.</summary>
        private T Read<T>(XElement element, string callback, string attribute, string id, Func<object, T> cast, Func<string, T> parse)
        {
            var method = (string)element.Attribute(callback);
            if (method != null && id != null)
            {
                try
                {
                    return cast(Call(method, new RibbonControl(id)));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"{callback} {method}({id}): {ex.Message}");
                }
            }
            return parse((string)element.Attribute(attribute) ?? (typeof(T) == typeof(bool) ? "true" : null));
        }

        /// <summary>Calls a ribbon callback by name; further arguments are converted to its parameter types (missing ones take their defaults), ref ones are written back.</summary>
        private object Call(string name, params object[] args)
        {
            var method = _ribbon.GetType().GetMethod(name) ?? throw new MissingMethodException(_ribbon.GetType().Name, name);
            var parameters = method.GetParameters();
            var values = parameters.Select((p, i) =>
            {
                var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                var value = i < args.Length ? args[i] : null;
                return value is string s && type != typeof(string) ? Convert.ChangeType(s, type) : value ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            }).ToArray();
            try
            {
                var result = method.Invoke(_ribbon, values);
                Array.Copy(values, args, Math.Min(values.Length, args.Length));
                return result;
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Runs work on the host's UI thread (where the add-in's forms live) and returns its result.</summary>
        public T Ui<T>(Func<T> work)
        {
            if (!_ui.InvokeRequired)
            {
                return work();
            }
            T result = default(T);
            Exception error = null;
            _ui.Invoke(new Action(() =>
            {
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }));
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        /// <summary>OfficeHost powerpoint|excel|word|outlook [add-in.dll]: then one command a line on standard input.</summary>
        public static void Main(string[] args)
        {
            // The add-in's own threads (timers, long poll) must not keep the host alive after quit.
            Environment.Exit(Run(args));
        }

        private static int Run(string[] args)
        {
            var kind = args.Length > 0 ? args[0] : "powerpoint";
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            var addIn = args.Length > 1 ? args[1] : Path.Combine(root, kind == "excel" ? "003_Box/bin/Debug/Box.Excel.AddIn.dll" : kind == "outlook" ? "005_Box/bin/Debug/Box.OutLook_AddIn.dll" : kind == "word" ? "007_BoxBackstageUtils/bin/Debug/Box.Word.AddIn.dll" : "002_Box/bin/Debug/Box.PowerPoint.AddIn.dll");
            using (var host = new OfficeHost())
            {
                try
                {
                    host.Load(kind, addIn);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: the add-in did not load: " + ex);
                    return 1;
                }
                Console.WriteLine("loaded " + addIn + "; commands: controls, show, press <id> [values], open <path>, edit [text], save, saveas <path>, close, quit; dialogs: forms, items <control>, click <control>, pick <control> <text>, type <control> <text>, invoke <control> <method> [values], wait <control|dialog> [text], settle, echo <text>"
                    + (kind == "outlook" ? "; mail: newmail, attach <path>, send, closemail, receive <path>..., select <n>..., selectattachments <n>..., body, attachments" : ""));
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    var rest = words.Length > 1 ? words[1] : string.Empty;
                    try
                    {
                        switch (words.FirstOrDefault())
                        {
                            case null: continue;
                            case "controls": host.Controls().ToList().ForEach(Console.WriteLine); break;
                            case "show": host.Show(); break;
                            case "press": var p = rest.Split(' '); host.Press(p[0], p.Skip(1).ToArray()); break;
                            case "open": Console.WriteLine(host.ExcelApplication != null ? host.OpenWorkbook(rest).FullName : host.WordApplication != null ? host.OpenDocument(rest).FullName : host.Open(rest).FullName); break;
                            case "edit": host.Edit(rest); break;
                            case "save": host.Save(); break;
                            case "saveas": host.SaveAs(rest); break;
                            case "close": var closed = host.Close(); if (closed.HasValue) Console.WriteLine(closed.Value ? "closed" : "still open"); break;
                            case "quit": if (host.Quit()) return 0; Console.WriteLine("still open"); break;
                            default: if (!OutlookCommand(host, words[0], rest) && !FormCommand(host, words[0], rest)) { Console.WriteLine("unknown command"); continue; } break;
                        }
                        Console.WriteLine("ok");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message); Console.Error.WriteLine(ex);
                    }
                }
                return 0;
            }
        }
    }
}
