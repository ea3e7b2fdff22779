using System;
using System.Windows.Forms;
using Box.Backstage;
using Box.Backstage.Managers;
using Box.Backstage.Models;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;
using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;
using CalvaVan.Wrappers.Implementation;
using Box.OutLook_AddIn.Managers;
using Box.OutLook_AddIn.Ribbon;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SimpleInjector;
using Application = Microsoft.Office.Interop.Outlook.Application;
using CheckBox = System.Windows.Forms.CheckBox;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json.Linq;
using Button = System.Windows.Forms.Button;
using RegistryKey = Microsoft.Win32.RegistryKey;
using VisualStyleInformation = System.Windows.Forms.VisualStyles.VisualStyleInformation;
using Version = System.Version;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ComboBox = System.Windows.Forms.ComboBox;
using Math = System.Math;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace Box.OutLook_AddIn
{
    public sealed partial class ThisAddIn
    {
        private BoxRibbon _ribbon;

        /// <summary>
        /// The UI thread's operation: links are written into mails on that thread.
        /// </summary>
        private System.ComponentModel.AsyncOperation _asyncOperation;

        /// <summary>
        /// True until ThisAddIn_Startup has built the services; the ribbon stays disabled meanwhile.
        /// </summary>
        internal bool Initializing { get; private set; } = true;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Built in the order the constructors need; the managers find one another through
            // ServiceLocator, the ribbon through the container.
            IXmlSerializerWrapper xmlSerializer = Register<IXmlSerializerWrapper>(new XmlSerializerWrapper());
            IDataStoreService dataStoreService = Register<IDataStoreService>(new DataStoreService(xmlSerializer));
            IBoxV2 boxClient = Register<IBoxV2>(new BoxV2(new OfficeClientInfo(Constants.ClientId, Constants.ClientSecret), new RestClientFactory(), new BoxJsonDeserializer(NullValueHandling.Ignore)));
            IBoxClientService clientService = Register<IBoxClientService>(new BoxClientService(boxClient, dataStoreService));
            IAuthenticationService authenticationService = Register<IAuthenticationService>(new AuthenticationService(boxClient, dataStoreService, clientService));
            IMessageService messageService = Register<IMessageService>(new MessageService());
            IMetricsService metricsService = Register<IMetricsService>(new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.Outlook));
            ILoginViewManager loginViewManager = Register<ILoginViewManager>(new LoginViewManager(boxClient, dataStoreService, authenticationService, clientService, messageService, metricsService, Component.Outlook));
            IFilePickerViewManager filePickerViewManager = Register<IFilePickerViewManager>(new FilePickerViewManager(dataStoreService, clientService, messageService));
            Register(new SettingsViewManager(dataStoreService, clientService));
            filePickerViewManager.UserAction += thisAddin_OnUserAction;

            _asyncOperation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);
            Subscribe();
            _ribbon.ConfigureManagers();
            metricsService.Start(CommonFunctions.GetMetricsIntervalMinutes());
            SetDoNotDisableAddinList();

            // The flag stays false while the add-in runs; only a clean shutdown sets it back.
            if (CommonFunctions.AddInCrashedPreviously(Component.Outlook.ToString()))
            {
                SendCrashMetrics();
            }
            CommonFunctions.SetClosedSuccessfullyFlag(false, Component.Outlook.ToString());

            if (loginViewManager.UserIsAuthenticated())
            {
                loginViewManager.FetchUser();
            }
            Initializing = false;
            _ribbon.EnableRibbon();
            Logging.LogDebug("Started");
        }

        private T Register<T>(T instance) where T : class
        {
            container.RegisterInstance<T>(instance);
            ServiceLocator.Instance.RegisterInstance<T>(instance);
            return instance;
        }

        /// <summary>
        /// Hooks sending and new mail windows; called again whenever a dialog closes. Each handler
        /// is removed before it is added, so it stays hooked once.
        /// </summary>
        internal void Subscribe()
        {
            Application.ItemSend -= Application_ItemSend;
            Application.ItemSend += Application_ItemSend;
            Application.Inspectors.NewInspector -= Inspectors_NewInspector;
            Application.Inspectors.NewInspector += Inspectors_NewInspector;
        }

        /// <summary>
        /// A mail being written gets its ComposeManager: it hears of attachments being added and
        /// of the mail's window closing.
        /// </summary>
        private void Inspectors_NewInspector(Inspector inspector)
        {
            MailItem mailItem = inspector.CurrentItem as MailItem;
            if (mailItem != null && !mailItem.Sent && !_mailItemToManagerMap.ContainsKey(mailItem))
            {
                ComposeManager manager = new ComposeManager(container.GetInstance<IDataStoreService>(), container.GetInstance<IBoxClientService>(),
                    mailItem, container.GetInstance<IMessageService>());
                manager.UserAction += thisAddin_OnUserAction;
                mailItem.BeforeAttachmentAdd += manager.AttachmentAdded;
                ((ItemEvents_10_Event)mailItem).Close += Inspectors_CloseInspector;
                _mailItemToManagerMap.Add(mailItem, manager);
            }
        }

        /// <summary>
        /// Cancels the mail's uploads, closes its upload dialog and forgets the mail.
        /// </summary>
        private void RemoveFromMap(MailItem mailItem)
        {
            ComposeManager manager;
            if (_mailItemToManagerMap.TryGetValue(mailItem, out manager))
            {
                manager.CancelAllUploads();
                manager.CloseUploadDialog();
                mailItem.BeforeAttachmentAdd -= manager.AttachmentAdded;
                ((ItemEvents_10_Event)mailItem).Close -= Inspectors_CloseInspector;
                manager.UserAction -= thisAddin_OnUserAction;
                _mailItemToManagerMap.Remove(mailItem);
            }
        }

        internal void InvokeFuncOnMainThread(Action<IEnumerable<BoxResource>, MailItem, bool> method, IEnumerable<BoxResource> resources,
            MailItem mailMessage, bool startOf)
        {
            Action<IEnumerable<BoxResource>, MailItem, bool> wrapperMethod = (list, message, start) => {
                try
                {
                    method(list, message, start);
                }
                catch (Exception e)
                {
                    // Handle the exception here
                    Logging.LogException(e, Logging.GetModuleAndMethodName());
                }
            };

            if (_asyncOperation != null)
            {
                _asyncOperation.Post(state => { wrapperMethod(resources, mailMessage, startOf); }, null);
            }
            else
            {
                wrapperMethod(resources, mailMessage, startOf);
            }
        }
        
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            _ribbon = new BoxRibbon(container);
            _ribbon.UserAction += thisAddin_OnUserAction;
            return _ribbon;
        }
        
        private void thisAddin_OnUserAction(object sender, UserActionEventArgs e)
        {
            try
            {
                UserActionMetric metric = new UserActionMetric(Component.Outlook,
                    e.ActionName, e.TimeToProcessUserAction);
                metric.UserId = container.GetInstance<IDataStoreService>()
                    .CurrentUserId;
                metric.EnterpriseId = container.GetInstance<ILoginViewManager>()
                    .EnterpriseId;
                metric.Result = e.Error ? Result.Error : Result.Success;
                metric.ResultDetails = e.ErrorDetails;
                container.GetInstance<IMetricsService>().RecordSingleMetricAsync(metric);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Empty);
            }
        }
        
        /// <summary>
        ///     Tear down the add-in
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            container.GetInstance<IMetricsService>().Stop();
            CommonFunctions.SetClosedSuccessfullyFlag(true, Component.Outlook.ToString());
            Logging.LogDebug("Shut down");
        }
        #region VSTO generated code
        /// <summary>
        ///     Required method for Designer Support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }
        #endregion VSTO generated code

        private void SetDoNotDisableAddinList()
        {
            if (new Version(Application.Version).Major == 15)
            {
                RegistryUtils.SetCurrentUserSubKeyValue("Software\\Microsoft\\Office\\15.0\\Outlook\\Resiliency\\DoNotDisableAddinList",
                    "Box.OutLook_AddIn", 1);
            }
        }
        
        private void SendCrashMetrics()
        {
            CrashesMetric metric = new CrashesMetric(Component.Outlook);
            metric.UserId = container.GetInstance<IDataStoreService>()
                .CurrentUserId;
            metric.EnterpriseId = container.GetInstance<ILoginViewManager>()
                .EnterpriseId;
            container.GetInstance<IMetricsService>().RecordSingleMetricAsync(metric);
        }

        private void Application_ItemSend(object item, ref bool cancel)
        {
            var mailItem = item as MailItem;
            try
            {
                if (mailItem != null)
                {
                    Logging.LogDebug("Send mail");

                    if (_mailItemToManagerMap.ContainsKey(mailItem))
                    {
                        if (_mailItemToManagerMap[mailItem].ContainsPendingUploads())
                        {
                            Logging.LogDebug("Uploads are pending");

                            if (container.GetInstance<IMessageService>().ShowDialog(MessageBoxButtons.OKCancel,
                                "CancelConfirmationMessage") == DialogResult.Cancel)
                            {
                                Logging.LogDebug("Cancel send and continue uploads");
                                cancel = true;
                            }
                            else
                            {
                                Logging.LogDebug("Cancel uploads");
                                RemoveFromMap(mailItem);
                            }
                        }
                        else
                        {
                            Logging.LogDebug("No uploads are pending");
                            RemoveFromMap(mailItem);
                        }
                    }
                }
            }
            finally
            {
                if(mailItem != null)
                {
                    Marshal.ReleaseComObject(mailItem);
                    mailItem = null;
                }
            }

        }

        public ComposeManager GetComposeManager(MailItem mailItem)
        {
            Logging.LogDebug("GetComposeManager");

            if (!_mailItemToManagerMap.ContainsKey(mailItem))
            {
                Logging.LogDebug("Composer was not in map. Create a new one");
                Inspectors_NewInspector(mailItem.GetInspector);
            }

            return _mailItemToManagerMap[mailItem];

        }

        private void Inspectors_CloseInspector(ref bool cancel)
        {
            MailItem mailItem = null;

            try
            {
                mailItem = Application.ActiveInspector().CurrentItem as MailItem;
                if (mailItem != null)
                {
                    if (_mailItemToManagerMap.ContainsKey(mailItem))
                    {
                        RemoveParentComposeManager(mailItem);
                        RemoveFromMap(mailItem);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogException(e, Logging.GetModuleAndMethodName());
            }
            finally
            {
                if(mailItem != null)
                {
                    Marshal.ReleaseComObject(mailItem);
                    mailItem = null;
                }
            }
        }

        private void RemoveParentComposeManager(MailItem mailItem)
        {
            List<MailItem> MailItemsToRemove = new List<MailItem>();

            foreach (MailItem key in _mailItemToManagerMap.Keys)
            {
                if (mailItem.ConversationIndex.StartsWith(key.ConversationIndex) && mailItem != key)
                {
                    MailItemsToRemove.Add(key);
                }
            }

            foreach (MailItem mail in MailItemsToRemove)
            {
                RemoveFromMap(mail);
                Marshal.ReleaseComObject(mail);
            }

        }
    }
}
