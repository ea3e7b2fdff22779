/*
 * Contract for per-user local storage: the current user id, settings, OAuth session and recent
 * files, plus folders for downloads and temp files. Callers switch or clear the user, save
 * settings, sessions and recents by user id, and get events when the session changes or the
 * recents are loaded.
 */
using System;
using System.Collections.Generic;
using Box.Backstage.Models;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;

namespace Box.Backstage.Services
{
    public interface IDataStoreService
    {
        event EventHandler SessionChanged;
        event EventHandler LocalRecentReadComplete;
        string CurrentUserId { get; }
        UserSettings Settings { get; }
        IOAuthSession AuthSession { get; }
        string FilesDownloadPath();
        string TempFolderPath();
        void DeleteStaleFiles(bool deleteCompleteHistory = false);
        List<LocalRecent> LocalRecents { get; }

        void LoadDataForUser(BoxUser user, IOAuthSession session);
        void UnloadDataAndRemoveToken();
        void ReplaceAndSaveAuthSession(IOAuthSession session, string userId);
        void SaveCurrentSettings(string userId);
        void AddAndSaveRecent(LocalRecent recent, string userId);
    }
}
