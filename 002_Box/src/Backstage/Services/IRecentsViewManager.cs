using System;
using System.Collections.Generic;
using Box.FileSharing;

namespace Box.Backstage.Services
{
    /// <summary>
    /// The user's recent files and folders.
    /// </summary>
    public interface IRecentsViewManager
    {
        event EventHandler RecentsRefreshCompleted;

        List<BoxResource> RecentFiles { get; }

        List<BoxResource> RecentFolders { get; }

        void FetchRecents();
    }
}
