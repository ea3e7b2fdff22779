/*
 * Shows the settings form and refreshes the stored user while the form is open. ShowSettingsDialog
 * starts a user fetch on a pool thread and then blocks in the modal form. A successful fetch
 * writes the user into the data store's settings and raises UserFetchComplete from that pool
 * thread. User and DefaultFolderId read and write the shared settings object directly and never
 * save it.
 */
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using Box.OutLook_AddIn.Forms;
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Box.Backstage.Managers
{
    public class SettingsViewManager
    {
        private readonly IBoxClientService clientService;
        private readonly IDataStoreService dataStoreService;
        public event EventHandler UserFetchComplete;

        public SettingsViewManager(IDataStoreService dataStoreService, IBoxClientService clientService)
        {
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
        }

        public void ShowSettingsDialog()
        {
            OutlookSettingsForm form = new OutlookSettingsForm(dataStoreService);
            // Queued before ShowDialog so the fetch runs while the form is open. A BoxException is
            // ignored and leaves the stored user unchanged, and other failures are only logged.
            ThreadPool.QueueUserWorkItem(state => 
            {
                try
                {
                    IBoxResponse<BoxUser> response = clientService.GetUser();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        User = response.ResponseObject;
                        CommonFunctions.FireEvent(this, UserFetchComplete);
                    }
                }
                catch (BoxException)
                {
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            });
            form.ShowDialog();
        }

        public BoxUser User
        {
            get
            {
                return dataStoreService.Settings.User;
            }
            private set
            {
                dataStoreService.Settings.User = value;
            }
        }

        /// <summary>
        /// Same setting as FilePickerViewManager.LastViewedFolderId, but with no root fallback when
        /// empty and no save on write.
        /// </summary>
        public string DefaultFolderId
        {
            get
            {
                return dataStoreService.Settings.CustomFolderLocation;
            }
            set
            {
                dataStoreService.Settings.CustomFolderLocation = value;
            }
        }
    }
}
