/*
 * Contract for a cache cleaner: started with a check interval, retention days and folder, and
 * deciding removal per file.
 */
using System.IO;

namespace Box.Backstage.Services
{
    interface ICacheService
    {
        double DaysToKeepFilesInCache { get; }

        int CheckCacheIntervalMinutes { get; }

        bool HaveToRemoveFile(FileInfo file);

        void Start(int checkCacheIntervalMinutes, double daysToKeepFilesInCache, string cachePath);
    }
}
