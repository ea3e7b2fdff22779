namespace Box.Backstage.Managers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using Backstage.Services;
    using Backstage.Utils;
    using Box.FileSharing;
    using Box.GlobalLibrary;

    public class RecentsViewManager : IRecentsViewManager
    {
        private readonly List<BoxResource> recentFolders = new List<BoxResource>();
        /// <summary>
        /// Holds unfiltered resources; RecentFiles filters them on each read, so the stored list
        /// can contain unsupported types.
        /// </summary>
        internal List<BoxResource> recentFiles = new List<BoxResource>();
        private HashSet<string> uniqueRecents;
        private readonly IBoxClientService clientService;
        private readonly ILoginViewManager loginViewManager;
        private readonly IDataStoreService dataStoreService;

        public event EventHandler RecentsRefreshCompleted;

        public RecentsViewManager(IDataStoreService dataStoreService, IBoxClientService clientService, ILoginViewManager loginViewManager)
        {
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
            this.loginViewManager = loginViewManager;
            this.loginViewManager.UserLoggedIn += this.LoginViewManager_LoginCompleted;
        }

        /// <summary>
        /// Gets the list of recent files.
        /// </summary>
        public List<BoxResource> RecentFiles
        {
            get
            {
                // FindAll returns a new list on each call, so callers cannot change the stored
                // list through it.
                return this.recentFiles.FindAll(recent => CommonFunctions.IsSupportedDocumentType(recent.Name));
            }
        }

        /// <summary>
        /// Gets the list of recent folders.
        /// </summary>
        public List<BoxResource> RecentFolders
        {
            get
            {
                return this.recentFolders;
            }
        }

        /// <summary>
        /// Fetches recents information. Called when user login into Add-In.
        /// </summary>
        public void FetchRecents()
        {
            // Runs on a thread pool thread, so RecentsRefreshCompleted fires off the UI thread and
            // the lists are written from that thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    var response = this.clientService.GetRecentsForUser();
                    // A non-OK status without an exception leaves the lists as they are and fires
                    // no completion event.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        this.BuildRecentFilesAndFolders(response.ResponseObject);
                        CommonFunctions.FireEvent(this, this.RecentsRefreshCompleted);
                    }
                }
                catch (BoxException be)
                {
                    if (be.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Logging.LogError("User is not authorized. Logout.");
                        // On a 401 the user is signed out and no completion event fires; other Box
                        // errors still fire it so the view can stop waiting.
                        this.loginViewManager.Logout();
                    }
                    else
                    {
                        Logging.LogException(be, Logging.GetModuleAndMethodName());
                        CommonFunctions.FireEvent(this, this.RecentsRefreshCompleted);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            });
        }

        /// <summary>
        /// Method called when login for add-in is successful.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The arguments for this event.</param>
        private void LoginViewManager_LoginCompleted(object sender, EventArgs e)
        {
            // Clear any existing list (for example, from a previous login).
            this.recentFiles.Clear();
            this.recentFolders.Clear();
            this.FetchRecents();
        }

        /// <summary>
        /// Builds the list of all recent files accessed and updates the list of recent folders.
        /// </summary>
        /// <param name="recents">Recents information object received from server.</param>
        private void BuildRecentFilesAndFolders(BoxCollection<Recent> recents)
        {
            // Only items created by this login are kept; a null login keeps no global recents, and
            // only local recents remain.
            string currentUser = this.dataStoreService.Settings.Login;

            // Clear any existing list (for example, from a previous login).
            this.recentFiles.Clear();
            this.recentFolders.Clear();
            // A fresh set on each build, so duplicate detection covers just this response;
            // IsUniqueRecent depends on it being set here first.
            this.uniqueRecents = new HashSet<string>();

            List<Recent> globalRecents = new List<Recent>();

            if (recents != null && recents.entries != null && currentUser != null)
            {
                // Build the list of global recent files
                globalRecents.AddRange(
                    recents.entries.Where(
                        recent =>
                        recent != null && recent.Item != null &&
                        recent.Item.CreatedBy.Login.Equals(currentUser) &&
                        recent.Item.Name != null &&
                        recent.Item.Type == ResourceType.File &&
                        CommonFunctions.IsSupportedDocumentType(recent.Item.Name) &&
                        this.IsUniqueRecent(recent)));
            }

            // Combine list of currently viewed files with global recent files
            this.MergeLocalGlobalRecents(globalRecents.Take(10).ToList(), this.GetLocalRecents());
            this.ConstructRecentFolders();
        }

        /// <summary>
        /// Constructs the list of recent folders.
        /// </summary>
        private void ConstructRecentFolders()
        {
            // Folders keep the order of the first file that refers to them, and each parent id
            // appears once.
            var tempIds = new HashSet<string>();
            this.recentFiles.ForEach(delegate(BoxResource file)
            {
                if (file.Parent != null && file.Parent.Id != null && !tempIds.Contains(file.Parent.Id))
                {
                    tempIds.Add(file.Parent.Id);
                    this.recentFolders.Add(file.Parent);
                }
            });
        }

        /// <summary>
        /// Merges the global recents (Recents from Box) and local recents.
        /// </summary>
        /// <param name="globalRecents">The list of global recent files.</param>
        /// <param name="localRecents">The list of recent files that have been opened by the users.</param>
        private void MergeLocalGlobalRecents(List<Recent> globalRecents, List<LocalRecent> localRecents)
        {
            // Add only if the local file is not present in the GlobalRecents in the sorted order
            var tempIds = new HashSet<string>();
            globalRecents.ForEach(delegate(Recent file)
            {
                // Local recents already present among the global ones are skipped, so each id
                // appears once.
                tempIds.Add(file.Item.Id);
            });

            foreach (LocalRecent localRecent in localRecents)
            {
                if (tempIds.Contains(localRecent.Recent.Item.Id))
                {
                    continue;
                }

                // Insert the local recent in the right place by comparing the creation time.
                int indexToInsert = 0;
                // The list is taken as newest first; a local item goes before the first entry that
                // is not newer than it. A null CreatedAt on a global item makes the comparison
                // false and stops the scan there. Example: created times 5, 3, 1 with local 4 give
                // index 1.
                while (indexToInsert < globalRecents.Count && globalRecents[indexToInsert].Item.CreatedAt?.CompareTo(localRecent.Recent.Item.CreatedAt) > 0)
                {
                    indexToInsert++;
                }

                globalRecents.Insert(indexToInsert, localRecent.Recent);
            }

            // Replaces the list object rather than filling it, so a reference to the old list
            // taken earlier no longer sees updates.
            this.recentFiles = globalRecents.Select(recent => recent.Item).ToList();
        }

        /// <summary>
        /// Checks whether a recent object already exists in the list of unique values.
        /// </summary>
        /// <param name="recent">The recent object to be checked.</param>
        /// <returns>True or False depending on whether the recent is unique</returns>
        private bool IsUniqueRecent(Recent recent)
        {
            // Add returns false for an id already present, so the Contains check and the Add could
            // be one call to Add.
            if (!this.uniqueRecents.Contains(recent.Item.Id))
            {
                this.uniqueRecents.Add(recent.Item.Id);
                return true;
            }

            return false;
        }

        private List<LocalRecent> GetLocalRecents()
        {
            return this.dataStoreService.LocalRecents;
        }
    }
}
