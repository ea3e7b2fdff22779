/*
 * Sets up the Box services in Word when the add-in starts and takes them down when it stops.
 * Startup builds every service once and registers each in both a Simple Injector container and the
 * shared ServiceLocator. It then hooks Word's document change, save and close events, along with
 * the managers' transfer and metrics events. Closing a Box document with unsaved changes blocks
 * Word's thread on ClosingDocumentSemaphore until it is released elsewhere, then reads the outcome
 * from _uploadFailed or the lock manager. User actions, transfer timings and a previous crash
 * become metrics tagged as Word, carrying the current user and enterprise ids.
 */
namespace Box.Word.AddIn
{
    using Box.Backstage;
    using Box.Backstage.Forms;
    using Box.Backstage.Managers;
    using Box.Backstage.Services;
    using Box.Backstage.Utils;
    using Box.FileSharing;
    using Box.FileSharing.Providers.V2;
    using Box.GlobalLibrary;
    using CalvaVan.Reporter;
    using CalvaVan.Reporter.Metrics;
    using Microsoft.Office.Interop.Word;
    using Microsoft.Office.Tools;
    using Newtonsoft.Json;
    using SimpleInjector;
    using System;
    using System.Threading;
    using Office = Microsoft.Office.Core;

    public sealed partial class ThisAddIn : AddInBase
    {
        /// <summary>
        /// Created in CreateRibbonExtensibilityObject and initialized in Startup, so both must have
        /// run before the ribbon is used.
        /// </summary>
        private Backstage.Ribbon.BoxRibbon _ribbon;
        /// <summary>
        /// Outcome of the latest transfer event from the file view manager: true after
        /// UploadFailed, false after FileTransferCompleted. The close handler reads it only after
        /// its wait ends and uses it as the cancel value.
        /// </summary>
        private bool _uploadFailed;
        /// <summary>
        /// Holds the same instances as ServiceLocator; the metrics handlers and Shutdown resolve
        /// from it, the rest of the class from ServiceLocator.
        /// </summary>
        private Container container;

        /// <summary>
        /// Created with count 0 and maximum 1, so WaitOne blocks until one Release arrives; a
        /// Release while the count is already 1 throws SemaphoreFullException.
        /// </summary>
        public Semaphore ClosingDocumentSemaphore { get; private set; }

        private void Application_DocumentChange()
        {
            // Word raises DocumentChange when a document is opened or created or another one
            // becomes active; the change is logged before the file view manager hears of it.
            Logging.LogDebug("Document changed to {0}", CommonFunctions.FullDocumentName());
            FileViewManager.OnDocumentChanged();
        }

        private void Application_DocumentBeforeSave(Document doc, ref bool saveAsUI, ref bool cancel)
        {
            // During Save As, FileViewManager does the upload itself, so the stored-file save is
            // skipped here to avoid uploading twice.
            if (FileViewManager.ActiveDocumentIsBoxFile && !FileViewManager.IsSaveAsOperation)
            {
                // Runs before Word writes the file; saveAsUI and cancel are left unchanged, so
                // Word's own save still goes ahead.
                FileViewManager.Save(false);
            }
        }

        /// <summary>
        /// Decides whether Word may close doc by setting cancel, where true keeps it open. Every
        /// exception is logged and swallowed, so the close then goes on with whatever cancel held
        /// when it was thrown.
        /// </summary>
        private void Application_DocumentBeforeClose(Document doc, ref bool cancel)
        {
            try
            {
                Logging.LogDebug("Document is being closed. Check if there are any unsaved changes");
                // A fresh semaphore for each close, starting at 0, so each wait below blocks until
                // a Release comes after this point; documents that are not Box files get one too
                // but never wait on it.
                ClosingDocumentSemaphore = new Semaphore(0, 1);
                if (FileViewManager.ActiveDocumentIsBoxFile)
                {
                    // A Box document already saved skips the prompt and goes straight to the lock
                    // check below.
                    if (!doc.Saved)
                    {
                        Logging.LogDebug("Document is box file and has unsaved changes");
                        BoxMessageBox messageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.YesNoCancel);
                        // Shown modally; Yes and No have their own branches, and Cancel or any
                        // other result falls to default.
                        System.Windows.Forms.DialogResult result = messageBox.ShowDialogWithInvoke("PromptUnsavedFile");
                        switch (result)
                        {
                            case System.Windows.Forms.DialogResult.Yes:
                                Logging.LogDebug("save changes");
                                try
                                {
                                    // Saving raises DocumentBeforeSave, whose handler starts the
                                    // Box upload through FileViewManager.Save.
                                    doc.Save();
                                }
                                catch (System.Runtime.InteropServices.COMException)
                                {
                                    BoxMessageBox messageBox2 = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                    messageBox2.ShowDialogWithInvoke("ErrorSavingFileException");
                                    // A local save error keeps the document open and skips the
                                    // wait below.
                                    cancel = true;
                                    break;
                                }

                                // Waits for the upload started by the save to release the semaphore;
                                // a failed upload keeps the document open with its changes.
                                this.ClosingDocumentSemaphore.WaitOne();
                                cancel = this._uploadFailed;
                                break;
                            case System.Windows.Forms.DialogResult.No:
                                Logging.LogDebug("discard changes");
                                // Marking the document saved lets Word close without its own save
                                // prompt, so the edits are dropped.
                                doc.Saved = true;
                                break;
                            default:
                                Logging.LogDebug("cancel dialog. Keep document opened in current state.");
                                cancel = true;
                                break;
                        }
                    }

                    // Reached after a save, a discard or no changes at all, but never once cancel
                    // is set. When the lock manager returns true, the close waits for another
                    // Release and then takes the user's choice from UserCancelledClose.
                    if (!cancel && ServiceLocator.Instance.GetService<IFileLockUnlockManager>().OnDocumentBeingClosed())
                    {
                        this.ClosingDocumentSemaphore.WaitOne();
                        cancel = ServiceLocator.Instance.GetService<IFileLockUnlockManager>().UserCancelledClose;
                    }
                }
                else
                {
                    Logging.LogDebug("Document is either not a box file or is already saved");
                }
            }
            catch (System.Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        private void ThisAddIn_FileTransferCompleted(object sender, System.EventArgs e)
        {
            this._uploadFailed = false;
        }

        private void ThisAddIn_UploadFailed(object sender, System.EventArgs e)
        {
            this._uploadFailed = true;
        }

        /// <summary>
        /// Sends one crash metric for the previous run; Startup calls it only after every service
        /// is registered.
        /// </summary>
        private void SendCrashMetrics()
        {
            CrashesMetric crashesMetric = new CrashesMetric(Component.Word)
            {
                UserId = this.container.GetInstance<IDataStoreService>().CurrentUserId,
                EnterpriseId = this.container.GetInstance<ILoginViewManager>().EnterpriseId
            };
            // The handler does not wait for the metric to be recorded, here or in the two handlers
            // below.
            this.container.GetInstance<IMetricsService>().RecordSingleMetricAsync(crashesMetric);
        }

        /// <summary>
        /// Serves UserAction from the file picker, the share manager and the ribbon alike. Here
        /// e.Error true maps to Result.Error, the reverse of SendMetrics, where e.Result true means
        /// success.
        /// </summary>
        private void ThisAddIn_UserAction(object sender, UserActionEventArgs e)
        {
            UserActionMetric userActionMetric = new UserActionMetric(Component.Word, e.ActionName, e.TimeToProcessUserAction)
            {
                UserId = this.container.GetInstance<IDataStoreService>().CurrentUserId,
                EnterpriseId = this.container.GetInstance<ILoginViewManager>().EnterpriseId,
                Result = e.Error ? Result.Error : Result.Success,
                ResultDetails = e.ErrorDetails
            };

            this.container.GetInstance<IMetricsService>().RecordSingleMetricAsync(userActionMetric);
        }

        /// <summary>
        /// Turns a transfer timing from the file view manager into an asset performance metric,
        /// copying TotalTime and ResultDetails as given.
        /// </summary>
        private void ThisAddIn_SendMetrics(object sender, MetricsEventArgs e)
        {
            AssetPerformanceMetric assetPerformanceMetric = new AssetPerformanceMetric(Component.Word, e.Action)
            {
                UserId = this.container.GetInstance<IDataStoreService>().CurrentUserId,
                EnterpriseId = this.container.GetInstance<ILoginViewManager>().EnterpriseId,
                Result = e.Result ? Result.Success : Result.Error,
                ResultDetails = e.ResultDetails,
                TotalTime = e.TotalTime,
            };

            this.container.GetInstance<IMetricsService>().RecordSingleMetricAsync(assetPerformanceMetric);
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            // Made on the UI thread with its handle created first, so that thread has the
            // synchronization context the managers below schedule their continuations on.
            SyncronizationContextForm syncronizationContextForm = new SyncronizationContextForm();
            System.IntPtr handle = syncronizationContextForm.Handle;
            // Uploads release it whether or not a close is waiting, so it exists from the start.
            this.ClosingDocumentSemaphore = new Semaphore(0, 1);

            // Built in the order the constructors need: the managers look up the login and file
            // view managers, and the lock manager the events manager, through ServiceLocator.
            this.container = new Container();
            // No instance is resolved from the container until every registration below is done;
            // Simple Injector locks a container on its first resolve, and registering after that
            // throws.
            IXmlSerializerWrapper xmlSerializer = this.Register<IXmlSerializerWrapper>(new XmlSerializerWrapper());
            IDataStoreService dataStoreService = this.Register<IDataStoreService>(new DataStoreService(xmlSerializer));
            // The one client that every service below is built on, directly or through
            // clientService.
            IBoxV2 boxClient = this.Register<IBoxV2>(new BoxV2(new OfficeClientInfo(Constants.ClientId, Constants.ClientSecret), new RestClientFactory(), new BoxJsonDeserializer(NullValueHandling.Ignore)));
            IBoxClientService clientService = this.Register<IBoxClientService>(new BoxClientService(boxClient, dataStoreService));
            IAuthenticationService authenticationService = this.Register<IAuthenticationService>(new AuthenticationService(boxClient, dataStoreService, clientService));
            IMessageService messageService = this.Register<IMessageService>(new MessageService());
            IMetricsService metricsService = this.Register<IMetricsService>(new MetricsService(new global::CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Word));
            // The form is registered before the managers and is also handed straight to
            // FileLockUnlockManager.
            this.Register<ISyncronizationContext>(syncronizationContextForm);
            ILoginViewManager loginViewManager = this.Register<ILoginViewManager>(new LoginViewManager(boxClient, dataStoreService, authenticationService, clientService, messageService, metricsService, Component.Word));
            IFileViewManager fileViewManager = this.Register<IFileViewManager>(new FileViewManager(dataStoreService, clientService, messageService, loginViewManager));
            this.Register<IRecentsViewManager>(new RecentsViewManager(dataStoreService, clientService, loginViewManager));
            IFilePickerViewManager filePickerViewManager = this.Register<IFilePickerViewManager>(new FilePickerViewManager(dataStoreService, clientService, messageService));
            IShareViewManager shareViewManager = this.Register<IShareViewManager>(new ShareViewManager(clientService, messageService));
            IEventsManager eventsManager = this.Register<IEventsManager>(new EventsManager(new LongPollLockUnlockManager(new LongPollManager(clientService))));
            this.Register<IFileLockUnlockManager>(new FileLockUnlockManager(clientService, loginViewManager, syncronizationContextForm, messageService));

            // Handlers are attached only after all services exist, because each one resolves
            // services through ServiceLocator.
            this.Application.DocumentChange += this.Application_DocumentChange;
            this.Application.DocumentBeforeSave += this.Application_DocumentBeforeSave;
            this.Application.DocumentBeforeClose += this.Application_DocumentBeforeClose;
            // These two events set _uploadFailed, which the close handler reads after its wait.
            fileViewManager.FileTransferCompleted += this.ThisAddIn_FileTransferCompleted;
            fileViewManager.UploadFailed += this.ThisAddIn_UploadFailed;
            fileViewManager.SendMetrics += this.ThisAddIn_SendMetrics;
            filePickerViewManager.UserAction += this.ThisAddIn_UserAction;
            shareViewManager.UserAction += this.ThisAddIn_UserAction;

            metricsService.Start(CommonFunctions.GetMetricsIntervalMinutes());
            // Cached downloads sit under <local application data>\Box\Box for Office\<user>.
            new CacheService().Start(CommonFunctions.CheckCacheIntervalMinutes(), CommonFunctions.DaysToKeepFilesInCache(),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Box\Box for Office"));
            eventsManager.SubscribeUnsubscribeForEvents();
            // _ribbon is already set here, because Office asks for the ribbon through
            // CreateRibbonExtensibilityObject before it raises Startup.
            this._ribbon.Initialize();

            // The flag stays false while the add-in runs; only a clean shutdown sets it back.
            if (CommonFunctions.AddInCrashedPreviously(Component.Word.ToString()))
            {
                this.SendCrashMetrics();
            }
            CommonFunctions.SetClosedSuccessfullyFlag(false, Component.Word.ToString());

            // Skipped when no user is authenticated, so in that case startup makes no user
            // request.
            if (loginViewManager.UserIsAuthenticated())
            {
                loginViewManager.FetchUser();
            }
            Logging.LogDebug("Started");
        }

        /// <summary>
        /// Stores one instance under type T in both the container and ServiceLocator, so either
        /// lookup gives the same object. It returns the instance so later constructors in Startup
        /// can take it.
        /// </summary>
        private T Register<T>(T instance) where T : class
        {
            this.container.RegisterInstance<T>(instance);
            ServiceLocator.Instance.RegisterInstance<T>(instance);
            return instance;
        }

        /// <summary>
        /// Stops the events manager and metrics before marking a clean close; if either Stop
        /// throws, the flag stays false and the next start sends a crash metric.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            ServiceLocator.Instance.GetService<IEventsManager>().Stop();
            container.GetInstance<IMetricsService>().Stop();
            CommonFunctions.SetClosedSuccessfullyFlag(true, Component.Word.ToString());
            Logging.LogDebug("Shut down");
        }

        /// <summary>
        /// Hooks the ribbon's UserAction to the same metric handler used by the picker and share
        /// managers.
        /// </summary>
        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            this._ribbon = new Backstage.Ribbon.BoxRibbon();
            this._ribbon.UserAction += this.ThisAddIn_UserAction;
            return this._ribbon;
        }

        /// <summary>
        /// Looked up on each access, so it returns whatever Register stored in Startup.
        /// </summary>
        private IRecentsViewManager RecentsViewManager
        {
            get { return ServiceLocator.Instance.GetService<IRecentsViewManager>(); }
        }

        /// <summary>
        /// Used by the document handlers and, like RecentsViewManager, resolved anew on every
        /// access.
        /// </summary>
        private IFileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFileViewManager>(); }
        }

        /// <summary>
        /// Must run before Startup is raised, since it is what attaches the Startup and Shutdown
        /// handlers.
        /// </summary>
        private void InternalStartup()
        {
            Startup += new System.EventHandler(this.ThisAddIn_Startup);
            Shutdown += new System.EventHandler(this.ThisAddIn_Shutdown);
        }
    }
}
