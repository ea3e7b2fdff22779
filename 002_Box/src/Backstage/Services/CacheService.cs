using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Box.GlobalLibrary;
using Timer = System.Timers.Timer;

namespace Box.Backstage.Services
{
    public class CacheService : ICacheService
    {
        public int CheckCacheIntervalMinutes
        {
            get; private set;
        }

        public double DaysToKeepFilesInCache
        {
            get; private set;
        }
        
        /// <summary>
        /// A file is stale once its last write is at least DaysToKeepFilesInCache days old; with a
        /// value of 7, a file written 8 days ago is removed.
        /// </summary>
        public bool HaveToRemoveFile(FileInfo file)
        {
            return file.LastWriteTime <= System.DateTime.Now.AddDays(-DaysToKeepFilesInCache);
        }

        public string CacheFolder
        {
            get; set;
        }

        private const string CacheEvictProcessMutex = @"BoxOfficeCacheEvictProcessMutex";
        
        private Timer timer;
        public void Start(int checkCacheIntervalMinutes, double daysToKeepFilesInCache, string cachePath)
        {
            // The timer interval is minutes times 60000 ms. Beyond 35791 minutes the int product
            // overflows and goes negative, so this guard cannot catch it.
            if (checkCacheIntervalMinutes * 60000 > int.MaxValue) throw new System.ArgumentException($"checkCacheIntervalMinutes must be less or equal than {int.MaxValue / 60000}");
            if (!Directory.Exists(cachePath)) throw new System.ArgumentException($"cachePath is invalid. Directory: {cachePath} not exist");
            CheckCacheIntervalMinutes = checkCacheIntervalMinutes;
            DaysToKeepFilesInCache = daysToKeepFilesInCache;
            CacheFolder = cachePath;

            // The first sweep runs right away off the caller's thread, and the periodic timer
            // starts only after that sweep ends.
            Task.Run(() =>
            {
                RemoveCacheFiles();
                SetupRemoveCacheFileSchedule();
            });
        }

        private void RemoveCacheFilesHandler(object sender, ElapsedEventArgs e)
        {
            RemoveCacheFiles();
        }
        
        private void RemoveCacheFiles()
        {
            try
            {
                Logging.LogInfo("Starting cache file collector");
                // do not remove files if an other process/user's assistant is already running the process.
                using (var singleProcessMutex = new Mutex(true, CacheEvictProcessMutex))
                {
                    // The one-second wait lets a run that finds the mutex still held skip this
                    // pass without blocking the timer thread.
                    if (singleProcessMutex.WaitOne(1000))
                    {
                        try
                        {
                            Logging.LogInfo("running cache file collector process");
                            // Only the FilesFolder and Temp subfolders under each user directory
                            // are swept.
                            var filesToDelete = GetAllFileToDelete("FilesFolder").Concat(GetAllFileToDelete("Temp"));
                            foreach (var file in filesToDelete)
                            {
                                RemoveFileFromCache(file);
                            }
                            singleProcessMutex.ReleaseMutex();
                            Logging.LogInfo("End cache file collector process");
                        }
                        finally
                        {
                            // finally block is good in case an exception occured inside
                            // the try block this way we will prevent a AbandonedMutex exception
                            // note: if the process is killed the mutex will throw a abandoned mutex exception
                            singleProcessMutex.ReleaseMutex();
                        }
                    }
                    else
                    {
                        // in a multiple user's assistant running together, only 1 of them will evict cache files.
                        Logging.LogInfo("Cache file collector did not start since other process already started the process");
                    }
                }
            }
            catch (System.Exception e)
            {
                // Every failure is logged and swallowed, so timer callbacks never throw.
                Logging.Log($"Cache file collector fail. Exception:{e.ToString()}");
            }
        }

        private List<FileInfo> GetAllFileToDelete(string targetFolder)
        {
            var allFilesToDelete = new List<FileInfo>();
            var rootDirectory = new DirectoryInfo(CacheFolder);
            if (rootDirectory.Exists)
            {
                foreach (var userDir in rootDirectory.EnumerateDirectories()) // cache files are stored in <rootDirectory>/<User>/<targetFolder>.
                {
                    var userCacheDirectory = Path.Combine(userDir.FullName, targetFolder);
                    if (Directory.Exists(userCacheDirectory))
                    {
                        foreach (var file in this.FileMatchCriteria(userCacheDirectory, HaveToRemoveFile))
                        {
                            allFilesToDelete.Add(file);
                        }
                    }
                }
            }
            return allFilesToDelete;
        }
        private void CacheFolderNotProcessError(DirectoryInfo userDir, System.Exception exception)
        {
            try
            {
                var currentUser = userDir != null ? userDir.FullName : string.Empty;
                Logging.Log($"Error when trying to evict cache from directory: {currentUser} Exception {exception.ToString()}");
            }
            catch (System.Exception e)
            {
                Logging.LogException(e,string.Empty);
            }
        }
        /// <summary>
        /// Deletes the whole item folder that holds the stale file, sibling files included. If that
        /// fails, only the stale file is deleted.
        /// </summary>
        private void RemoveFileFromCache(FileInfo file)
        {
            try
            {
                //  Based on the current convention the name of the folder of the file created when downloading the preview, has the structure <download_dir>\<file id>\<preview name> so if
                //  we delete the directory instead of a file we will remove the file.
                Directory.Delete(file.Directory.FullName, true);
                Logging.LogInfo($"{file.Name} deleted from the cache folder");
            }
            catch (IOException)
            {
                try
                {
                    // if we cannot delete the dir that means there exits some files in the directory that are being used right now. We can ignore it since it will try to be removed the next run.
                    File.Delete(file.FullName);
                    Logging.LogInfo($"{file.Name} deleted from the cache folder");
                }
                catch (IOException)
                {
                    // A file still in use stays on disk and gets retried on the next timer tick.
                    Logging.Log($"CacheService: could not remove file {file.FullName} since is being used by another process. we will try to delete next time", Logging.LogLevel.Warning);
                }
            }
            catch (System.Exception e)
            {
                Logging.Log($"CacheService: could not remove file {file.FullName}", Logging.LogLevel.Warning);
                Logging.LogException(e, string.Empty);
            }
        }

        private List<FileInfo> FileMatchCriteria(string targetUserDirectory, System.Func<FileInfo, bool> Criteria)
        {
            var filesMatchCriteria = new List<FileInfo>();
            var cacheFolder = new DirectoryInfo(targetUserDirectory);
            // Only files one folder level down are checked; loose files sitting directly in
            // targetUserDirectory are never collected.
            foreach (var folder in cacheFolder.EnumerateDirectories())
            {
                foreach (var file in folder.EnumerateFiles())
                {
                    if (Criteria(file))
                    {
                        filesMatchCriteria.Add(file);
                    }
                }
            }
            return filesMatchCriteria;
        }

        private void SetupRemoveCacheFileSchedule()
        {
            // The timer repeats with AutoReset left at its default, so ticks can overlap; the
            // named mutex makes any overlapping run skip.
            timer = new Timer(CheckCacheIntervalMinutes * 60000); // one min = 60000 millisenconds
            timer.Elapsed += RemoveCacheFilesHandler;
            timer.Start();
        }

        private object GetDeleteDirectoryCommand(FileInfo file)
        {
            return file.Directory.FullName;
        }
    }
}
