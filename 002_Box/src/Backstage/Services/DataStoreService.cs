/*
 * Keeps one signed-in user's settings, recent-file list and encrypted OAuth tokens as XML files in
 * a per-user folder under local application data, and shares them with other processes through a
 * named mutex and a file watcher. Construction creates the root folder, starts the watcher and
 * reloads the user whose session.xml was written most recently; LoadDataForUser switches to a
 * given user and writes defaults for a new folder. Session writes made here turn the watcher off,
 * so only outside changes trigger a reload, and SessionChanged is raised after the mutex is
 * released. Logout blanks the stored tokens and purges cached files and recents in every folder
 * under the root.
 */
using Box.Backstage.Models;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Box.GlobalLibrary;
using IO = System.IO;

namespace Box.Backstage.Services
{
    public class DataStoreService : IDataStoreService
    {
        /// <summary>
        /// Root data folder; each user gets a subfolder named by the user id holding settings.xml,
        /// session.xml, the recents file, Temp and FilesFolder.
        /// </summary>
        private readonly string _appDataPath;
        /// <summary>
        /// Watches every .xml file under the root, subfolders included; it is switched off around
        /// this instance's own session writes and while a change is being handled.
        /// </summary>
        private FileSystemWatcher _sessionWatcher;
        /// <summary>
        /// Named mutex shared with any process that opens the same name; it guards reads and writes
        /// of the XML files, and each wait must be matched by ReleaseMutex on the same thread.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// This folder and the one below sit beside the user folders and are skipped when choosing
        /// the last-used user.
        /// </summary>
        private readonly string metricsFolder = "Metrics";
        private readonly string webview2Folder = "WebView2";
        /// <summary>
        /// Set only by LoadDataForUser; default files are written only when it is non-null, so the
        /// startup load through LoadLastUsedData can never create them.
        /// </summary>
        private BoxUser _user;
        private readonly IXmlSerializerWrapper xmlSerializer;

        /// <summary>
        /// Raised by watcher_Changed when the reloaded session differs or another user's session
        /// file changes.
        /// </summary>
        public event EventHandler SessionChanged;
        /// <summary>
        /// Raised after a recents file has been read without an exception.
        /// </summary>
        public event EventHandler LocalRecentReadComplete;

        /// <summary>
        /// Also the name of the user's subfolder, from which every per-user path is derived.
        /// </summary>
        public string CurrentUserId { get; private set; }

        public UserSettings Settings { get; private set; }

        public IOAuthSession AuthSession { get; private set; }

        /// <summary>
        /// Allows LoadSettings a single rebuild-and-retry; nothing sets it back to true, so a
        /// second failure during this instance's lifetime is rethrown.
        /// </summary>
        private bool _retryReadingSettings = true;

        public List<LocalRecent> LocalRecents { get; private set; }

        /// <summary>
        /// The mutex is set up before any file access; then the root folder is created under the
        /// mutex, the watcher started and the last user's data loaded. Any exception is only
        /// logged, so the instance can end up without a loaded user.
        /// </summary>
        public DataStoreService(IXmlSerializerWrapper xmlSerializer)
        {
            this.xmlSerializer = xmlSerializer;
            SetUpMutex();
            _appDataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Box\Box for Office");
            try
            {
                var dataDirectory = new DirectoryInfo(_appDataPath);
                GetMutex();
                if (!dataDirectory.Exists)
                {
                    dataDirectory.Create();
                }
                ReleaseMutex();
                SetUpFileWatcher();
                LoadLastUsedData();
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Makes the given user current while holding the mutex with the watcher off, so the writes
        /// made here do not come back as change events. mutexTaken makes sure the finally block
        /// releases only a mutex that was actually acquired.
        /// </summary>
        public void LoadDataForUser(BoxUser user, IOAuthSession session)
        {
            bool mutexTaken = false;
            try
            {
                _sessionWatcher.EnableRaisingEvents = false;
                GetMutex();
                mutexTaken = true;
                // CurrentUserId must be set before the path properties are read, because they are
                // all built from it.
                CurrentUserId = user.Id;
                _user = user;
                var userDataDirectory = new DirectoryInfo(UserDataPath);
                if (!userDataDirectory.Exists)
                {
                    userDataDirectory.Create();
                    // An empty session.xml is created so that the new folder has a session file
                    // whose write time GetLastAccessedUserDirectory can compare.
                    using (var stream = File.Create(AuthPath))
                    {
                    }
                    CreateDefaultSettingsAndRecents();
                }
                else
                {
                    try
                    {
                        LoadSettingsAndRecents();
                    }
                    catch (Exception ex)
                    {
                        // When the stored files can't be read, the passed session is dropped, so
                        // no tokens are saved and AuthSession ends up null.
                        session = null;
                        Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    }
                }
                AuthSession = session;
                if (AuthSession != null)
                {
                    SaveCurrentAuthSessionToFile();
                }
            }
            finally
            {
                if (mutexTaken)
                {
                    ReleaseMutex();
                }
                _sessionWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Stores a refreshed session only when userId is the current user; any other id is
        /// ignored. The tokens are written encrypted while the mutex is held.
        /// </summary>
        public void ReplaceAndSaveAuthSession(IOAuthSession session, string userId)
        {
            if (userId.Equals(CurrentUserId))
            {
                try
                {
                    _mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
                AuthSession = session;
                SaveCurrentAuthSessionToFile();
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Writes session.xml with empty tokens instead of deleting it, so other processes'
        /// watchers see a change and load a null session. It then purges Temp, FilesFolder and
        /// recents files in every folder under the root. The in-memory state is cleared in finally
        /// even if those steps fail.
        /// </summary>
        public void UnloadDataAndRemoveToken()
        {
            try
            {
                GetMutex();
                DeleteAuthSessionFromFile();
                DeleteStaleFiles(true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            finally
            {
                Settings = null;
                LocalRecents = null;
                CurrentUserId = null;
                AuthSession = null;
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Writes Settings to settings.xml in the current user's folder under the mutex; a save
        /// failure is logged and the mutex is still released.
        /// </summary>
        public void SaveCurrentSettings(string userId)
        {
            try
            {
                _mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
            string path = Path.Combine(_appDataPath, CurrentUserId, "settings.xml");
            try
            {
                this.xmlSerializer.Save(Settings, path, typeof(UserSettings));
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
            _mutex.ReleaseMutex();
        }

        public void AddAndSaveRecent(LocalRecent recent, string userId)
        {
            // Passes the recents file name and the in-memory list to the private overload.
            AddAndSaveRecent(recent, Constants.RecentsFileName, LocalRecents, userId);
        }

        /// <summary>
        /// Walks every subfolder of the root, not only the current user's. Normal cleanup keeps
        /// files written in the last 2 days, while deleteCompleteHistory uses 0 days, so every file
        /// written before now goes, and recents files are removed as well. Any exception is
        /// swallowed, so a failed cleanup does not reach the caller.
        /// </summary>
        public void DeleteStaleFiles(bool deleteCompleteHistory = false)
        {
            try
            {
                var dataDirectory = new DirectoryInfo(_appDataPath);
                if (dataDirectory.Exists)
                {
                    var directories = dataDirectory.EnumerateDirectories();
                    foreach (var directory in directories)
                    {
                        var tempPath = Path.Combine(directory.FullName, "Temp");
                        var filesPath = Path.Combine(directory.FullName, "FilesFolder");
                        // deleteParent is true for both folders, so an expired file takes its
                        // whole containing folder with it.
                        DeleteTempFiles(tempPath, true, deleteCompleteHistory ? 0 : 2);
                        DeleteTempFiles(filesPath, true, deleteCompleteHistory ? 0 : 2);
                        if (deleteCompleteHistory)
                        {
                            DeleteRecentsFiles(directory.FullName);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the current user's FilesFolder and creates it on demand; an empty string means
        /// creation failed, so callers must check for it.
        /// </summary>
        public string FilesDownloadPath()
        {
            var filesFolderPath = Path.Combine(UserDataPath, "FilesFolder");
            var dir = new DirectoryInfo(filesFolderPath);
            if (!dir.Exists)
            {
                try
                {
                    dir.Create();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    return string.Empty;
                }
            }
            return filesFolderPath;
        }

        /// <summary>
        /// Same pattern as FilesDownloadPath, for the Temp folder.
        /// </summary>
        public string TempFolderPath()
        {
            var path = Path.Combine(UserDataPath, "Temp");
            var directoryInfo = new DirectoryInfo(path);
            if (!directoryInfo.Exists)
            {
                try
                {
                    directoryInfo.Create();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    return string.Empty;
                }
            }
            return path;
        }

        /// <summary>
        /// Deletes files whose last write is earlier than now minus daysToKeep. Example: with
        /// daysToKeep 2, a file written 3 days ago is past the cutoff; with deleteParent it takes
        /// its containing folder, which is folderPath itself for a file lying directly inside it.
        /// </summary>
        private static void DeleteTempFiles(string folderPath, bool deleteParent, int daysToKeep)
        {

            var tempDirectory = new DirectoryInfo(folderPath);
            if (tempDirectory.Exists)
            {
                var files = tempDirectory.EnumerateFiles("*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var parentDirectoryName = file.DirectoryName;
                    var parentDirectory = new DirectoryInfo(parentDirectoryName);
                    if (file.LastWriteTime < DateTime.Now.AddDays(-1 * daysToKeep))
                    {
                        if (deleteParent && parentDirectory.Exists)
                        {
                            CommonFunctions.DeleteFolder(parentDirectoryName);
                        }
                        else
                        {
                            CommonFunctions.DeleteFile(file.FullName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes only the top-level files ending in Recents.xml, leaving subfolders alone.
        /// </summary>
        private static void DeleteRecentsFiles(string folderPath)
        {
            var recentsDirectory = new DirectoryInfo(folderPath);
            if (recentsDirectory.Exists)
            {
                var files = recentsDirectory.EnumerateFiles("*Recents.xml", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    CommonFunctions.DeleteFile(file.FullName);
                }
            }
        }

        /// <summary>
        /// The in-memory recents always become an empty list; the file is truncated and rewritten
        /// only when a user is loaded. Failures are logged.
        /// </summary>
        private void CreateDefaultRecents()
        {
            try
            {
                LocalRecents = new List<LocalRecent>();
                if (_user != null)
                {
                    using (var stream = File.Create(RecentsPath))
                    {
                    }
                    this.xmlSerializer.Save(LocalRecents, RecentsPath);
                }
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Builds defaults from the user's login and registry values and writes settings.xml; with
        /// no loaded user it does nothing and leaves Settings unchanged.
        /// </summary>
        private void CreateDefaultSettings()
        {
            try
            {
                if (_user != null)
                {
                    using (var stream = File.Create(SettingsPath))
                    {
                    }
                    Settings = GetDefaultSettings(_user.Login);

                    this.xmlSerializer.Save(Settings, SettingsPath);
                }
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
        }

        private void CreateDefaultSettingsAndRecents()
        {
            CreateDefaultSettings();
            CreateDefaultRecents();
        }

        /// <summary>
        /// Acts only for the current user. It drops an existing entry with the same item id or the
        /// same full path (case ignored), removes the last entry when the list is at the cap, and
        /// inserts the new one at index 0, so the newest comes first. Example: with a cap of 20 and
        /// 20 entries, none matching, the 20th is removed and the list stays at 20. The list
        /// changes in memory before the mutex is taken; only the file write is guarded.
        /// </summary>
        private void AddAndSaveRecent(LocalRecent recent, string fileName, List<LocalRecent> recentsList, string userId)
        {
            if (userId.Equals(CurrentUserId))
            {
                // if file was in recents, remove it.
                for (int i = 0; i < recentsList.Count; i++)
                {
                    if (recentsList[i].Recent.Item.Id == recent.Recent.Item.Id ||
                        string.Equals(recentsList[i].FullPath, recent.FullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        recentsList.RemoveAt(i);
                    }
                }

                // remove last item if we have 20 or more items
                if (recentsList.Count >= Constants.MaxLocalRecentCount)
                {
                    recentsList.RemoveAt(recentsList.Count - 1);
                }

                // add file to the first position of recents
                recentsList.Insert(0, recent);
                var path = Path.Combine(_appDataPath, CurrentUserId, fileName);
                try
                {
                    _mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
                try
                {
                    this.xmlSerializer.Save(recentsList, path, typeof(BoxFile));
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                }
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Makes the folder with the newest session.xml the current user and loads settings,
        /// recents and tokens under the mutex. Because _user is not set here, a settings read error
        /// is rethrown instead of rebuilt, and the catch logs the user out; the nested mutex
        /// acquire inside that call is allowed because the thread already owns the mutex. With no
        /// user folder, CurrentUserId is left as it was.
        /// </summary>
        private void LoadLastUsedData()
        {
            try
            {
                _mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
            Logging.LogDebug("LoadLastUsedData");
            var lastAccessedDirectory = GetLastAccessedUserDirectory();
            if (lastAccessedDirectory != null)
            {
                CurrentUserId = lastAccessedDirectory.Name;
                Logging.LogDebug("CurrentUserId = {0}", CurrentUserId);
                try
                {
                    LoadSettingsAndRecents();
                    LoadAuthTokenFromFile();
                }
                catch (Exception ex)
                {
                    UnloadDataAndRemoveToken();
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                }
            }
            else
            {
                Logging.LogDebug("lastAccessedDirectory is null");
            }
            Logging.LogDebug("Exit");
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// AuthSession is cleared first, so any failure or missing token leaves it null. Only a
        /// file with both tokens non-blank gives a session, decrypted into a new object, so the
        /// blank tokens written at logout read back as logged out.
        /// </summary>
        private void LoadAuthTokenFromFile()
        {
            AuthSession = null;
            try
            {
                Logging.LogDebug("LoadAuthTokenFromFile");

                var encryptedSession = this.xmlSerializer.Load<OAuthSession>(AuthPath, typeof(OAuthSession));
                if (encryptedSession != null && !string.IsNullOrWhiteSpace(encryptedSession.AccessToken) &&
                    !string.IsNullOrWhiteSpace(encryptedSession.RefreshToken))
                {
                    AuthSession = new OAuthSession()
                    {
                        AccessToken = Decrypt(encryptedSession.AccessToken),
                        RefreshToken = Decrypt(encryptedSession.RefreshToken)
                    };
                }
                else
                {
                    Logging.LogInfo(string.Format(
                        "LoadAuthTokenFromFile Information is missing. User has logged out. encryptedSession = {0}, encryptedSession.AccessToken = {1}, encryptedSession.RefreshToken = {2}",
                        encryptedSession != null,
                        encryptedSession != null && string.IsNullOrWhiteSpace(encryptedSession.AccessToken),
                        encryptedSession != null && string.IsNullOrWhiteSpace(encryptedSession.RefreshToken)));
                }

                Logging.LogDebug("Exit");
            }
            catch (Exception ex)
            {
                AuthSession = null;
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// When a read fails, a user is loaded and the retry is still allowed, default settings and
        /// recents are written and the read runs once more; otherwise the exception goes to the
        /// caller.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                Settings = this.xmlSerializer.Load<UserSettings>(SettingsPath, typeof(UserSettings));
            }
            catch (Exception)
            { //Catch settings exceptions to give the opportunity to the user to read recents
                if (_user != null && _retryReadingSettings)
                {
                    CreateDefaultSettingsAndRecents();
                    _retryReadingSettings = false;
                    LoadSettings();
                }
                else
                    throw;
            }
        }

        private void LoadRecents()
        {
            try
            {
                // Both item-less entries and read failures fall back to an empty list instead of
                // propagating.
                LocalRecents = this.xmlSerializer.Load<List<LocalRecent>>(RecentsPath, typeof(BoxFile));
                if (LocalRecents.Any(item => item.Recent.Item == null))
                {
                    Logging.LogInfo("LocalRecent file mismatch, creating default");
                    CreateDefaultRecents();
                }

                if (LocalRecentReadComplete != null)
                {
                    LocalRecentReadComplete.Invoke(this, null);
                }
            }
            catch
            {
                CreateDefaultRecents();
            }
        }

        /// <summary>
        /// Settings are read first; if that throws, the exception propagates and recents are not
        /// read.
        /// </summary>
        private void LoadSettingsAndRecents()
        {
            Logging.LogDebug("LoadSettingsAndRecents");
            LoadSettings();
            LoadRecents();
            Logging.LogDebug("Exit");
        }

        /// <summary>
        /// Encrypts both tokens into a new object and writes it to the current user's session.xml
        /// with the watcher off. Callers hold the mutex and pass a non-null AuthSession.
        /// </summary>
        private void SaveCurrentAuthSessionToFile()
        {
            _sessionWatcher.EnableRaisingEvents = false;
            var path = Path.Combine(_appDataPath, CurrentUserId, "session.xml");
            var encryptedSession = new OAuthSession() { AccessToken = Encrypt(AuthSession.AccessToken), RefreshToken = Encrypt(AuthSession.RefreshToken) };
            try
            {
                this.xmlSerializer.Save(encryptedSession, path, typeof(OAuthSession));
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
            _sessionWatcher.EnableRaisingEvents = true;
        }

        private void DeleteAuthSessionFromFile()
        {
            _sessionWatcher.EnableRaisingEvents = false;
            // With no current user nothing is written, but the watcher is still turned back on.
            if (!String.IsNullOrEmpty(CurrentUserId))
            {
                var path = Path.Combine(_appDataPath, CurrentUserId, "session.xml");
                try
                {
                    this.xmlSerializer.Save(new OAuthSession() { AccessToken = string.Empty, RefreshToken = string.Empty }, path, typeof(OAuthSession));
                }
                catch (Exception exception)
                {
                    Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
                }
            }
            _sessionWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// With no current user this and the paths below are empty strings, so watcher_Changed
        /// can't match them.
        /// </summary>
        private string UserDataPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CurrentUserId))
                {
                    return Path.Combine(_appDataPath, CurrentUserId);
                }
                return string.Empty;
            }
        }

        private string SettingsPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDataPath))
                {
                    return Path.Combine(UserDataPath, "settings.xml");
                }
                return string.Empty;
            }
        }

        private string AuthPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDataPath))
                {
                    return Path.Combine(UserDataPath, "session.xml");
                }
                return string.Empty;
            }
        }

        private string RecentsPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UserDataPath))
                {
                    return Path.Combine(UserDataPath, Constants.RecentsFileName);
                }
                return string.Empty;

            }
        }

        /// <summary>
        /// Blank input returns an empty string without calling the cryptographer; a new
        /// Cryptographer is created and disposed on each call.
        /// </summary>
        private string Decrypt(string str)
        {
            using (Cryptographer crypto = new Cryptographer())
            {
                return !string.IsNullOrWhiteSpace(str) ? crypto.Decrypt(str) : string.Empty;
            }
        }

        /// <summary>
        /// Only null maps to an empty string; empty or blank text is still encrypted.
        /// </summary>
        private string Encrypt(string str)
        {
            using (Cryptographer crypto = new Cryptographer())
            {
                return str != null ? crypto.Encrypt(str) : string.Empty;
            }
        }

        /// <summary>
        /// Only Changed events are subscribed, so created, deleted or renamed files trigger
        /// nothing.
        /// </summary>
        private void SetUpFileWatcher()
        {
            _sessionWatcher = new FileSystemWatcher()
            {
                Path = _appDataPath,
                IncludeSubdirectories = true,
                Filter = "*.xml",
                EnableRaisingEvents = true
            };
            _sessionWatcher.Changed += watcher_Changed;
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                Logging.LogInfo("Filename = {0}", e.Name);
                //Disable the file watcher to prevent infinite looping
                _sessionWatcher.EnableRaisingEvents = false;
                EventHandler handler = null;
                // Paths are compared with case-sensitive string equality against the current
                // user's files.
                if (e.FullPath.Equals(SettingsPath))
                {
                    // 1) changed settings.xml (updated settings)
                    Logging.LogInfo("Settings changed. Update settings and recents");
                    GetMutex();
                    try
                    {
                        LoadSettingsAndRecents();
                    }
                    catch (Exception ex)
                    {
                        // A failed reload logs the user out; that call takes the mutex again on
                        // the owning thread, and the release counts stay balanced.
                        UnloadDataAndRemoveToken();
                        Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                    }
                    ReleaseMutex();
                }
                else if (e.FullPath.Equals(AuthPath))
                {
                    Logging.LogInfo("session in current user directory changed. Session was refreshed, user logged out, or same user logged back in");
                    // 2) session was refreshed
                    //    user logged out (empty token)
                    // 2.5) same user logged back in (token) - session has different timestamp
                    var oldSession = AuthSession;
                    GetMutex();
                    LoadAuthTokenFromFile();
                    ReleaseMutex();

                    // LoadAuthTokenFromFile always stores either a new object or null, so this
                    // reference check raises SessionChanged on every reload except when the
                    // session was null both before and after.
                    handler = AuthSession != oldSession ? SessionChanged : null;  //Raise event if Authsession changed
                }
                else if (e.Name.EndsWith("session.xml"))
                {
                    // A session.xml that does not match the current user's path is read as a
                    // sign-in somewhere else; LoadLastUsedData takes the mutex itself and switches
                    // to the newest session.
                    Logging.LogInfo("session in another user directory changed. So new user logged in");
                    // 3) session changed in another user directory
                    //    new user logged in
                    LoadLastUsedData();
                    handler = SessionChanged;
                }
                // Raise event after mutex was released
                if (handler != null)
                {
                    handler(this, null);
                }
                Logging.LogDebug("Exit");
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
            finally
            {
                //Enable the file watcher after handling is complete
                _sessionWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Opens the mutex if another process already created it; otherwise creates it unowned.
        /// </summary>
        private void SetUpMutex()
        {
            if (!Mutex.TryOpenExisting("BoxOfficeSettingsMutex", out _mutex))
            {
                _mutex = new Mutex(false, "BoxOfficeSettingsMutex");
            }
        }

        /// <summary>
        /// When WaitOne throws AbandonedMutexException, the calling thread still gains ownership,
        /// so swallowing it keeps the caller's later ReleaseMutex balanced.
        /// </summary>
        private void GetMutex()
        {
            try
            {
                _mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
        }

        private void ReleaseMutex()
        {
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Among root subfolders other than Metrics and WebView2, picks the one whose session.xml
        /// has the latest write time. A missing file reports a fixed earliest time, so it wins only
        /// as the first folder seen when no later folder has a newer file; any candidate folder
        /// makes the result non-null.
        /// </summary>
        private DirectoryInfo GetLastAccessedUserDirectory()
        {
            System.IO.FileInfo session = null;
            DirectoryInfo dir = new DirectoryInfo(_appDataPath);
            if (dir.Exists)
            {
                var subDirectories = dir.EnumerateDirectories().Where(x => !x.Name.Equals(metricsFolder) && !x.Name.Equals(webview2Folder));
                foreach (var sub in subDirectories)
                {
                    var sessionPath = Path.Combine(sub.FullName, "session.xml");
                    var sessionFile = new IO.FileInfo(sessionPath);
                    if (session == null || sessionFile.LastWriteTime > session.LastWriteTime)
                    {
                        session = sessionFile;
                    }
                }
            }

            if (session != null)
            {
                return session.Directory;
            }

            return null;
        }

        /// <summary>
        /// The folder mode is fixed to CustomEachTime, and the custom folder defaults to the root
        /// folder id; every other field is read from the current user's registry, falling back to
        /// the given default.
        /// </summary>
        private UserSettings GetDefaultSettings(string login)
        {
            var defaultSettings = new UserSettings()
            {
                Login = login,
                FolderSettings = FolderSettings.CustomEachTime,
                MinFileSize = GetStrSetting("MinFileSize", "0"),
                SendFilesUsingBox = GetBoolSetting("SendFilesUsingBox", true),
                FileTypesToExclude = GetStrSetting("FileTypesToExclude", string.Empty),
                SendOnlyFilesAbove = GetBoolSetting("SendOnlyFilesAbove", false),
                ExcludeFileTypes = GetBoolSetting("ExcludeFileTypes", false),
                AskBeforeSend = GetBoolSetting("AskBeforeSend", true),
                CheckUpdates = GetBoolSetting("CheckUpdates", true),
                DisableUpdatesLink = GetBoolSetting("DisableUpdatesLink", false),
                CustomFolderLocation = GetStrSetting("CustomFolderLocation", Constants.RootFolderId),
                EnableDetailedLogging = GetBoolSetting("EnableDetailedLogging", true)
            };

            return defaultSettings;
        }
        /// <summary>
        /// A missing or empty registry value gives the default; read errors are logged and also
        /// give the default.
        /// </summary>
        private static string GetStrSetting(string name, string defaultValue)
        {
            try
            {
                string value;
                if (RegistryUtils.GetCurrentUserSubKeyValue(@"Software\Microsoft\Office\12.0\User Settings\Box.OutLook_AddIn", name, out value))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
            return defaultValue;
        }

        /// <summary>
        /// The value must pass bool.TryParse, which accepts true or false in any letter case; for
        /// example "1" or "yes" fall back to the default.
        /// </summary>
        private static bool GetBoolSetting(string name, bool defaultValue)
        {
            try
            {
                string value;
                if (RegistryUtils.GetCurrentUserSubKeyValue(@"Software\Microsoft\Office\12.0\User Settings\Box.OutLook_AddIn", name, out value))
                {
                    bool parsedValue;
                    if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out parsedValue))
                    {
                        return parsedValue;
                    }
                }
            }
            catch (Exception exception)
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName(1));
            }
            return defaultValue;
        }
    }
}
