/*
 * Runs the PowerPoint add-in's lifetime and hands Box behaviour to shared managers. On startup it
 * builds each service and manager once, registers every one in both a SimpleInjector container and
 * the ServiceLocator, hooks PowerPoint and manager events, and starts the metrics, cache and
 * long-poll event services. The close handler coordinates with uploads and file unlocking through
 * ClosingDocumentSemaphore and the _uploadFailed flag, which upload events set. Metric handlers
 * turn manager events into metrics tagged with the current user and enterprise. A crash flag,
 * cleared on startup and set on a clean shutdown, tells the next startup whether to report a
 * crash.
 */
namespace Box.PowerPoint.AddIn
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
    using Microsoft.Office.Interop.PowerPoint;
    using Microsoft.Office.Tools;
    using Newtonsoft.Json;
    using RestSharp.Deserializers;
    using SimpleInjector;
    using System;
    using System.Threading;
    using Office = Microsoft.Office.Core;

    public sealed partial class ThisAddIn : AddInBase
    {
        /// <summary>
        /// Created by CreateRibbonExtensibilityObject and used by ThisAddIn_Startup, which calls
        /// Initialize on it, so it must exist before Startup runs.
        /// </summary>
        private Backstage.Ribbon.BoxRibbon _ribbon;
        /// <summary>
        /// Set by the FileTransferCompleted and UploadFailed handlers; the close handler reads it
        /// after its wait to decide whether to cancel the close.
        /// </summary>
        private bool _uploadFailed;
        /// <summary>
        /// Holds the same instances as ServiceLocator; the metric and shutdown code resolves from
        /// here, the close handler and properties from ServiceLocator.
        /// </summary>
        private Container container;

        /// <summary>
        /// The close handler blocks on this after a save or an unlock request until it is released.
        /// </summary>
        public Semaphore ClosingDocumentSemaphore { get; private set; }

        private void Application_DocumentChanged(Presentation pres)
        {
            Logging.LogDebug("Opening document {0}", pres.FullName);
            FileViewManager.OnDocumentChanged();
        }

        /// <summary>
        /// Skips Save As operations, so only a plain save of a Box file goes to
        /// FileViewManager.Save.
        /// </summary>
        private void Application_PresentationSave(Presentation pres)
        {
            if (FileViewManager.ActiveDocumentIsBoxFile && !FileViewManager.IsSaveAsOperation)
            {
                FileViewManager.Save(false);
            }
        }

        private void Application_PresentationBeforeClose(Presentation pres, ref bool cancel)
        {
            try
            {
                Logging.LogDebug("Document is being closed. Check if there are any unsaved changes");
                // A fresh semaphore with a count of zero, so a release made before this close
                // began can't let the waits below pass early.
                ClosingDocumentSemaphore = new Semaphore(0, 1);
                if (FileViewManager.ActiveDocumentIsBoxFile)
                {
                    // Only a Box file with unsaved changes gets the prompt; a saved Box file goes
                    // straight to the unlock step.
                    if (pres.Saved == Office.MsoTriState.msoFalse)
                    {
                        Logging.LogDebug("Document is box file and has unsaved changes");
                        BoxMessageBox messageBox = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.YesNoCancel);
                        System.Windows.Forms.DialogResult result = messageBox.ShowDialogWithInvoke("PromptUnsavedFile");
                        switch (result)
                        {
                            case System.Windows.Forms.DialogResult.Yes:
                                Logging.LogDebug("save changes");
                                try
                                {
                                    // Saving raises PresentationSave, which hands the Box file to
                                    // FileViewManager.Save.
                                    pres.Save();
                                }
                                catch (System.Runtime.InteropServices.COMException)
                                {
                                    BoxMessageBox messageBox2 = new BoxMessageBox(System.Windows.Forms.MessageBoxButtons.OK);
                                    messageBox2.ShowDialogWithInvoke("ErrorSavingFileException");
                                    // The failed save cancels the close, and because cancel is now
                                    // true the unlock step below is skipped.
                                    cancel = true;
                                    break;
                                }

                                // Blocks this thread until the semaphore is released; by then the
                                // upload handlers have set _uploadFailed, so a failed upload keeps
                                // the document open.
                                this.ClosingDocumentSemaphore.WaitOne();
                                cancel = this._uploadFailed;
                                break;
                            case System.Windows.Forms.DialogResult.No:
                                Logging.LogDebug("discard changes");
                                // Marking the presentation saved drops the changes from
                                // PowerPoint's view, so it closes without its own save prompt.
                                pres.Saved = Office.MsoTriState.msoTrue;
                                break;
                            default:
                                Logging.LogDebug("cancel dialog. Keep document opened in current state.");
                                cancel = true;
                                break;
                        }
                    }

                    // When the lock manager reports it has work for this close, the handler waits
                    // for it and then takes the user's choice from UserCancelledClose.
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
                // Exceptions are logged and swallowed; cancel keeps whatever value it had, so the
                // close goes ahead unless a step above had already cancelled it.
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
        /// Reports one crash of the previous session with the current user and enterprise; the
        /// recording call's result is not waited on.
        /// </summary>
        private void SendCrashMetrics()
        {
            CrashesMetric crashesMetric = new CrashesMetric(Component.PowerPoint)
            {
                UserId = this.container.GetInstance<IDataStoreService>().CurrentUserId,
                EnterpriseId = this.container.GetInstance<ILoginViewManager>().EnterpriseId
            };
            this.container.GetInstance<IMetricsService>().RecordSingleMetricAsync(crashesMetric);
        }

        /// <summary>
        /// Shared by the file picker, share view and ribbon; e.Error true maps to Result.Error,
        /// otherwise Result.Success.
        /// </summary>
        private void ThisAddIn_UserAction(object sender, UserActionEventArgs e)
        {
            UserActionMetric userActionMetric = new UserActionMetric(Component.PowerPoint, e.ActionName, e.TimeToProcessUserAction){
                    UserId = this.container.GetInstance<IDataStoreService>().CurrentUserId,
                    EnterpriseId = this.container.GetInstance<ILoginViewManager>().EnterpriseId,
                    Result = e.Error ? Result.Error : Result.Success,
                    ResultDetails = e.ErrorDetails
                };

            this.container.GetInstance<IMetricsService>().RecordSingleMetricAsync(userActionMetric);
        }

        /// <summary>
        /// Here the mapping runs the other way round from the user-action handler: e.Result true
        /// gives Result.Success and false gives Result.Error.
        /// </summary>
        private void ThisAddIn_SendMetrics(object sender, MetricsEventArgs e)
        {
            AssetPerformanceMetric assetPerformanceMetric = new AssetPerformanceMetric(Component.PowerPoint, e.Action)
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
            ClosingDocumentSemaphore = new Semaphore(0, 1);

            // Built in the order the constructors need: the managers look up the login and file
            // view managers, and the lock manager the events manager, through ServiceLocator.
            this.container = new Container();
            IXmlSerializerWrapper xmlSerializer = this.Register<IXmlSerializerWrapper>(new XmlSerializerWrapper());
            IDataStoreService dataStoreService = this.Register<IDataStoreService>(new DataStoreService(xmlSerializer));
            // NullValueHandling.Ignore makes the deserializer skip JSON nulls, leaving the target
            // properties at their defaults.
            IBoxV2 boxClient = this.Register<IBoxV2>(new BoxV2(new OfficeClientInfo(Constants.ClientId, Constants.ClientSecret), new RestClientFactory(), new BoxJsonDeserializer(NullValueHandling.Ignore)));
            IBoxClientService clientService = this.Register<IBoxClientService>(new BoxClientService(boxClient, dataStoreService));
            IAuthenticationService authenticationService = this.Register<IAuthenticationService>(new AuthenticationService(boxClient, dataStoreService, clientService));
            IMessageService messageService = this.Register<IMessageService>(new MessageService());
            IMetricsService metricsService = this.Register<IMetricsService>(new MetricsService(new global::CalvaVan.Wrappers.Implementation.CalvaVan(), Component.PowerPoint));
            // The same form instance is also passed straight to FileLockUnlockManager below.
            this.Register<ISyncronizationContext>(syncronizationContextForm);
            ILoginViewManager loginViewManager = this.Register<ILoginViewManager>(new LoginViewManager(boxClient, dataStoreService, authenticationService, clientService, messageService, metricsService, Component.PowerPoint));
            IFileViewManager fileViewManager = this.Register<IFileViewManager>(new FileViewManager(dataStoreService, clientService, messageService, loginViewManager));
            this.Register<IRecentsViewManager>(new RecentsViewManager(dataStoreService, clientService, loginViewManager));
            IFilePickerViewManager filePickerViewManager = this.Register<IFilePickerViewManager>(new FilePickerViewManager(dataStoreService, clientService, messageService));
            IShareViewManager shareViewManager = this.Register<IShareViewManager>(new ShareViewManager(clientService, messageService));
            // Events come from a long-poll manager that works through the client service, wrapped
            // in a lock/unlock handler.
            IEventsManager eventsManager = this.Register<IEventsManager>(new EventsManager(new LongPollLockUnlockManager(new LongPollManager(clientService))));
            this.Register<IFileLockUnlockManager>(new FileLockUnlockManager(clientService, loginViewManager, syncronizationContextForm, messageService));

            // Every opened presentation is reported to FileViewManager as a document change.
            this.Application.AfterPresentationOpen += this.Application_DocumentChanged;
            this.Application.PresentationSave += this.Application_PresentationSave;
            this.Application.PresentationBeforeClose += this.Application_PresentationBeforeClose;
            fileViewManager.FileTransferCompleted += this.ThisAddIn_FileTransferCompleted;
            fileViewManager.UploadFailed += this.ThisAddIn_UploadFailed;
            fileViewManager.SendMetrics += this.ThisAddIn_SendMetrics;
            // Picker and share actions both reach the same metric handler as the ribbon's.
            filePickerViewManager.UserAction += this.ThisAddIn_UserAction;
            shareViewManager.UserAction += this.ThisAddIn_UserAction;

            // The metrics service runs on an interval read from CommonFunctions until Shutdown
            // stops it.
            metricsService.Start(CommonFunctions.GetMetricsIntervalMinutes());
            // Cached downloads sit under <local application data>\Box\Box for Office\<user>.
            new CacheService().Start(CommonFunctions.CheckCacheIntervalMinutes(), CommonFunctions.DaysToKeepFilesInCache(),
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Box\Box for Office"));
            eventsManager.SubscribeUnsubscribeForEvents();
            // Relies on _ribbon having been created by CreateRibbonExtensibilityObject before
            // Startup.
            this._ribbon.Initialize();

            // The flag stays false while the add-in runs; only a clean shutdown sets it back.
            if (CommonFunctions.AddInCrashedPreviously(Component.PowerPoint.ToString()))
            {
                // Checked before the flag is cleared below; clearing it first would make every
                // startup look like a clean previous run.
                this.SendCrashMetrics();
            }
            CommonFunctions.SetClosedSuccessfullyFlag(false, Component.PowerPoint.ToString());

            // The current user is fetched only when the login manager reports an existing
            // authentication.
            if (loginViewManager.UserIsAuthenticated())
            {
                loginViewManager.FetchUser();
            }
            Logging.LogDebug("Started");
        }

        /// <summary>
        /// Returns the instance so construction and registration fit on one line; each interface is
        /// registered once, and all registrations finish before anything is resolved from the
        /// container.
        /// </summary>
        private T Register<T>(T instance) where T : class
        {
            this.container.RegisterInstance<T>(instance);
            ServiceLocator.Instance.RegisterInstance<T>(instance);
            return instance;
        }

        /// <summary>
        /// Stops the long-poll events and metrics, then sets the clean-close flag so the next
        /// startup sends no crash metric.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            ServiceLocator.Instance.GetService<IEventsManager>().Stop();
            container.GetInstance<IMetricsService>().Stop();
            CommonFunctions.SetClosedSuccessfullyFlag(true, Component.PowerPoint.ToString());
            Logging.LogDebug("Shut down");
        }

        /// <summary>
        /// Also routes ribbon user actions to the same metric handler used for the picker and share
        /// views.
        /// </summary>
        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            this._ribbon = new Backstage.Ribbon.BoxRibbon();
            this._ribbon.UserAction += this.ThisAddIn_UserAction;
            return this._ribbon;
        }

        /// <summary>
        /// Resolved from ServiceLocator on every access rather than cached.
        /// </summary>
        private IRecentsViewManager RecentsViewManager
        {
            get { return ServiceLocator.Instance.GetService<IRecentsViewManager>(); }
        }

        private IFileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFileViewManager>(); }
        }

        /// <summary>
        /// Called from FinishInitialization before OnStartup, so both handlers are attached before
        /// the Startup event fires.
        /// </summary>
        private void InternalStartup()
        {
            Startup += new System.EventHandler(this.ThisAddIn_Startup);
            Shutdown += new System.EventHandler(this.ThisAddIn_Shutdown);
        }
    }
}
