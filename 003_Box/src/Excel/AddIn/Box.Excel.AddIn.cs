namespace Box.Excel.AddIn {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Timers;
    using System.Runtime.InteropServices;
    using System.Resources;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Web;
    using System.Windows.Forms;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Office = Microsoft.Office.Core;
    using Box.FileSharing;
    using Box.Backstage.Ribbon;
    using RestSharp.Deserializers;
    using SimpleInjector;
    using Box.Backstage.Services;
    using CalvaVan.Reporter;
    using CalvaVan.Reporter.Metrics;
    using Box.Backstage.Managers;
    using CalvaVan.Wrappers.Implementation;
    using Box.FileSharing.Providers.V2;
    using Newtonsoft.Json;
    using Box.GlobalLibrary;
    using Box.Backstage.Forms;
    using Box.Backstage;
    using Box.Backstage.Utils;

    /// <summary>
    /// Main class for this excel Add-in.
    /// </summary>
    [global::Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
    [global::System.Security.Permissions.PermissionSetAttribute(global::System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase {
        private const global::CalvaVan.Reporter.Component component = global::CalvaVan.Reporter.Component.Excel;

        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        object missing = global::System.Type.Missing;

        /// <summary>
        /// Constructor for the add-in object. This constructor is called by the runtime generated code!
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(global::Microsoft.Office.Tools.Excel.ApplicationFactory factory, global::System.IServiceProvider serviceProvider) : 
                base(factory, serviceProvider, "AddIn", "ThisAddIn") {
            Globals.Factory = factory;
        }
        
        /// <summary>
        /// Represents the current Excel application. This field is initialized when the add-in loads.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        internal new global::Microsoft.Office.Interop.Excel.Application Application;
        /// <summary>
        /// Cached reference to new BoxRibbon()
        /// </summary>
        private BoxRibbon _ribbon;
        private bool _uploadFailed;

        /// <summary>
        /// Cached instance of Simple Injector container with all registrations.
        /// </summary>
        private SimpleInjector.Container container;
        /// <summary>
        /// The custom task panes collection on this host item.
        /// </summary>
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        /// <summary>
        /// The smart tag collection on this host item.
        /// </summary>
        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;
        public Semaphore ClosingDocumentSemaphore { get; private set; }

        private void Application_WorkbookActivate(Workbook wb)
        {
            OnWorkbookChange(wb.FullName);
        }

        private void OnWorkbookChange(string path)
        {
            Logging.LogDebug("Opened document {0}", path);
            ServiceLocator.Instance.GetService<IFileViewManager>().OnDocumentChanged();
        }

        private void Application_WorkbookBeforeClose(Workbook wb, ref bool cancel)
        {

            try
            {
                Logging.LogDebug("Document is being closed. Check if there are any unsaved changes");
                ClosingDocumentSemaphore = new Semaphore(0, 1);
                if (ServiceLocator.Instance.GetService<IFileViewManager>().ActiveDocumentIsBoxFile)
                {
                    if (!wb.Saved)
                    {
                        Logging.LogDebug("Document is box file and has unsaved changes");
                        BoxMessageBox msgBox = new BoxMessageBox(MessageBoxButtons.YesNoCancel);
                        DialogResult result = msgBox.ShowDialogWithInvoke("PromptUnsavedFile");
                        if (result == DialogResult.Yes)
                        {
                            Logging.LogDebug("save changes");
                            wb.Save();
                            if (!wb.Saved)
                            {
                                cancel = true;
                            }
                            else
                            {
                                ClosingDocumentSemaphore.WaitOne();
                                cancel = _uploadFailed;
                            }
                        }
                        else if (result == DialogResult.No)
                        {
                            Logging.LogDebug("discard changes");
                            wb.Saved = true;
                        }
                        else
                        {
                            Logging.LogDebug("cancel dialog. Keep document opened in current state.");
                            cancel = true;
                        }
                    }

                    if (!cancel && ServiceLocator.Instance.GetService<IFileLockUnlockManager>().OnDocumentBeingClosed())
                    {
                        ClosingDocumentSemaphore.WaitOne();
                        cancel = ServiceLocator.Instance.GetService<IFileLockUnlockManager>().UserCancelledClose;
                    }

                }
                else
                {
                    Logging.LogDebug("Document is either not a box file or is already saved");
                }

                System.Timers.Timer aTimer = new System.Timers.Timer(100);
                aTimer.Elapsed += new ElapsedEventHandler((Object s, ElapsedEventArgs e) =>
                {
                    aTimer.Stop();
                    Logging.LogInfo("Simulating OnDocumentClosed event");
                    container.GetInstance<ISyncronizationContext>().ExecFunctionOnUIThread<object>(() =>
                    {
                        ServiceLocator.Instance.GetService<IFileViewManager>().OnDocumentChanged();
                        return null;
                    });
                });
                aTimer.Start();
            }
            catch (COMException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                BoxMessageBox msgBox = new BoxMessageBox(MessageBoxButtons.OK);
                msgBox.ShowDialogWithInvoke("ErrorSavingFileException");
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        private void Application_WorkbookAfterSave(Workbook wb, bool success)
        {
            Logging.LogDebug($"Document saved on disk");
            IFileViewManager fileViewManager = ServiceLocator.Instance.GetService<IFileViewManager>();
            if (fileViewManager.ActiveDocumentIsBoxFile &&
                !fileViewManager.IsSaveAsOperation &&
                success == true)
            {
                ServiceLocator.Instance.GetService<IFileViewManager>().InitiateUpload(viewOnBox: false);
            }
        }

        private void ThisAddIn_FileTransferCompleted(Object sender, EventArgs e)
        {
            _uploadFailed = false;
        }

        private void ThisAddIn_UploadFailed(Object sender, EventArgs e)
        {
            _uploadFailed = true;
        }

        private void SendCrashMetrics()
        {
            CrashesMetric metric = new CrashesMetric(component);
            metric.UserId = container.GetInstance<IDataStoreService>().CurrentUserId;
            metric.EnterpriseId = container.GetInstance<ILoginViewManager>().EnterpriseId;
            container.GetInstance<IMetricsService>().RecordSingleMetricAsync(metric);
        }

        private void ThisAddIn_SendMetrics(object sender, MetricsEventArgs e)
        {
            AssetPerformanceMetric metric = new AssetPerformanceMetric(component, e.Action)
            {
                Result = e.Result ? Result.Success : Result.Error,
                ResultDetails = e.ResultDetails,
                TotalTime = e.TotalTime
            };

            metric.UserId = container.GetInstance<IDataStoreService>().CurrentUserId;
            metric.EnterpriseId = container.GetInstance<ILoginViewManager>().EnterpriseId;
            container.GetInstance<IMetricsService>().RecordSingleMetricAsync(metric);
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            _ribbon = new BoxRibbon();
            _ribbon.UserAction += ThisAddIn_UserAction;
            return _ribbon;
        }

        private void ThisAddIn_UserAction(object sender, UserActionEventArgs e)
        {
            UserActionMetric metric = new UserActionMetric(component, e.ActionName, e.TimeToProcessUserAction);
            metric.UserId = container.GetInstance<IDataStoreService>().CurrentUserId;
            metric.EnterpriseId = container.GetInstance<ILoginViewManager>().EnterpriseId;
            metric.Result = e.Error ? Result.Error : Result.Success;
            metric.ResultDetails = e.ErrorDetails;
            container.GetInstance<IMetricsService>().RecordSingleMetricAsync(metric);
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Made on the UI thread with its handle created first, so that thread has the
            // synchronization context the managers below schedule their continuations on.
            SyncronizationContextForm syncronizationContextForm = new SyncronizationContextForm();
            IntPtr handle = syncronizationContextForm.Handle;
            // Uploads release it whether or not a close is waiting, so it exists from the start.
            ClosingDocumentSemaphore = new Semaphore(0, 1);

            // Built in the order the constructors need: the managers look up the login and file
            // view managers, and the lock manager the events manager, through ServiceLocator.
            container = new SimpleInjector.Container();
            IXmlSerializerWrapper xmlSerializer = Register<IXmlSerializerWrapper>(new XmlSerializerWrapper());
            IDataStoreService dataStoreService = Register<IDataStoreService>(new DataStoreService(xmlSerializer));
            IBoxV2 boxClient = Register<IBoxV2>(new BoxV2(new OfficeClientInfo(Constants.ClientId, Constants.ClientSecret), new RestClientFactory(), new BoxJsonDeserializer(NullValueHandling.Ignore)));
            IBoxClientService clientService = Register<IBoxClientService>(new BoxClientService(boxClient, dataStoreService));
            IAuthenticationService authenticationService = Register<IAuthenticationService>(new AuthenticationService(boxClient, dataStoreService, clientService));
            IMessageService messageService = Register<IMessageService>(new MessageService());
            IMetricsService metricsService = Register<IMetricsService>(new MetricsService(new global::CalvaVan.Wrappers.Implementation.CalvaVan(), component));
            Register<ISyncronizationContext>(syncronizationContextForm);
            ILoginViewManager loginViewManager = Register<ILoginViewManager>(new LoginViewManager(boxClient, dataStoreService, authenticationService, clientService, messageService, metricsService, component));
            IFileViewManager fileViewManager = Register<IFileViewManager>(new FileViewManager(dataStoreService, clientService, messageService, loginViewManager));
            Register<IRecentsViewManager>(new RecentsViewManager(dataStoreService, clientService, loginViewManager));
            IFilePickerViewManager filePickerViewManager = Register<IFilePickerViewManager>(new FilePickerViewManager(dataStoreService, clientService, messageService));
            IShareViewManager shareViewManager = Register<IShareViewManager>(new ShareViewManager(clientService, messageService));
            IEventsManager eventsManager = Register<IEventsManager>(new EventsManager(new LongPollLockUnlockManager(new LongPollManager(clientService))));
            Register<IFileLockUnlockManager>(new FileLockUnlockManager(clientService, loginViewManager, syncronizationContextForm, messageService));

            Application.WorkbookActivate += Application_WorkbookActivate;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            Application.WorkbookAfterSave += Application_WorkbookAfterSave;
            fileViewManager.FileTransferCompleted += ThisAddIn_FileTransferCompleted;
            fileViewManager.UploadFailed += ThisAddIn_UploadFailed;
            fileViewManager.SendMetrics += ThisAddIn_SendMetrics;
            filePickerViewManager.UserAction += ThisAddIn_UserAction;
            shareViewManager.UserAction += ThisAddIn_UserAction;

            metricsService.Start(CommonFunctions.GetMetricsIntervalMinutes());
            // Cached downloads sit under <local application data>\Box\Box for Office\<user>.
            new CacheService().Start(CommonFunctions.CheckCacheIntervalMinutes(), CommonFunctions.DaysToKeepFilesInCache(),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Box\Box for Office"));
            eventsManager.SubscribeUnsubscribeForEvents();
            _ribbon.Initialize();

            // The flag stays false while the add-in runs; only a clean shutdown sets it back.
            if (CommonFunctions.AddInCrashedPreviously(component.ToString()))
            {
                SendCrashMetrics();
            }
            CommonFunctions.SetClosedSuccessfullyFlag(false, component.ToString());

            if (loginViewManager.UserIsAuthenticated())
            {
                loginViewManager.FetchUser();
            }
            Logging.LogDebug("Started");
        }

        private T Register<T>(T instance) where T : class
        {
            container.RegisterInstance<T>(instance);
            ServiceLocator.Instance.RegisterInstance<T>(instance);
            return instance;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            ServiceLocator.Instance.GetService<IEventsManager>().Stop();
            container.GetInstance<IMetricsService>().Stop();
            CommonFunctions.SetClosedSuccessfullyFlag(true, component.ToString());
            Logging.LogDebug("Shut down");
        }

        private IRecentsViewManager RecentsViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<IRecentsViewManager>();
            }
        }
        private IFileViewManager FileViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<IFileViewManager>();
            }
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        /// <summary>
        /// Private method called by the constructor; performs runtime initialization of the add-in.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void Initialize() {
            base.Initialize();
            this.Application = this.GetHostItem<global::Microsoft.Office.Interop.Excel.Application>(typeof(global::Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
            global::System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }
        
        /// <summary>
        /// Private method called by the constructor to finish setup of the add-in.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization() {
            this.InternalStartup();
            this.OnStartup();
        }
        
        /// <summary>
        /// Private method called to complete setup of the data-bound controls on the add-in.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void InitializeDataBindings() {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }
        
        /// <summary>
        /// Private method called to initialize cached data associated with the data adapter and add-in cache.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeCachedData() {
            if ((null == this.DataHost)) {
                return;
            }
            if (this.DataHost.IsCacheInitialized) {
                this.DataHost.FillCachedData(this);
            }
        }
        
        /// <summary>
        /// Private method called to initialize adapters and bindings for the data island associated with the add-in.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeData() {
        }
        
        /// <summary>
        /// Private method called to bind cached data for the add-in to controls and components.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void BindToData() {
        }
        
        /// <summary>
        /// Private wrapper method for starting Microsoft.Office.Tools data caching.
        /// </summary>
        [EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [DebuggerNonUserCode()]
        private void StartCaching(string MemberName) {
            this.DataHost.StartCaching(this, MemberName);
        }
        
        /// <summary>
        /// Private wrapper method for stopping Microsoft.Office.Tools data caching.
        /// </summary>
        [EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [DebuggerNonUserCode()]
        private void StopCaching(string MemberName) {
            this.DataHost.StopCaching(this, MemberName);
        }
        
        /// <summary>
        /// Private wrapper method for getting Microsoft.Office.Tools data caching.
        /// </summary>
        [EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [DebuggerNonUserCode()]
        private bool IsCached(string MemberName) {
            return this.DataHost.IsCached(this, MemberName);
        }
        
        /// <summary>
        /// Private wrapper method for using Microsoft.Office.Tools data caching to perform an operation.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void BeginInitialization() {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
            this.VstoSmartTags.BeginInit();
        }
        
        /// <summary>
        /// Private wrapper method for using Microsoft.Office.Tools data caching to perform an operation.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void EndInitialization() {
            this.VstoSmartTags.EndInit();
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }
        
        /// <summary>
        /// Private method used by generated code to initialize controls associated with the add-in.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeControls() {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            this.VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }
        
        /// <summary>
        /// Private method used by generated code to create the add-in components.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeComponents() {
        }
        
        /// <summary>
        /// Private wrapper method for checking whether Microsoft.Office.Tools data caching needs to perform a fill operation.
        /// </summary>
        [EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        [DebuggerNonUserCode()]
        private bool NeedsFill(string MemberName) {
            return this.DataHost.NeedsFill(this, MemberName);
        }
        
        /// <summary>
        /// Called by VSTO to clean up add-in resources.
        /// </summary>
        [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown() {
            this.VstoSmartTags.Dispose();
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }

        #endregion
    }
}

/// <summary>
/// Contains all of the ThisAddin and document customization wrappers for Microsoft Office solutions.
/// </summary>
namespace Box.Excel.AddIn
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Microsoft.Office.Core;
    using RestSharp.Deserializers;
    using CalvaVan.Reporter;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Tools.Ribbon;
    using Office = Microsoft.Office.Core;
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class Globals {
        
        private Globals() {
        }
        
        private static ThisAddIn _ThisAddIn;
        
        private static Microsoft.Office.Tools.Excel.ApplicationFactory _factory;
        
        private static ThisRibbonCollection _ThisRibbonCollection;
        
        internal static ThisAddIn ThisAddIn {
            get {
                return _ThisAddIn;
            }
            set {
                if ((_ThisAddIn == null)) {
                    _ThisAddIn = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory {
            get {
                return _factory;
            }
            set {
                if ((_factory == null)) {
                    _factory = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static ThisRibbonCollection Ribbons {
            get {
                if ((_ThisRibbonCollection == null)) {
                    _ThisRibbonCollection = new ThisRibbonCollection(Factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {
        
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory) {
        }
    }
}
