/*
 * Declares the manager that moves cloud documents between the service and the host application and
 * reports what happens through events. Downloads and uploads are queued by one call and run by a
 * separate Process call. Failures, document changes and completed transfers are signalled by
 * events rather than return values.
 */
using System;
using Box.Backstage.Managers;
using Box.FileSharing;
using CalvaVan.Reporter.Metrics;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Downloads, uploads and state of the cloud documents open in the host.
    /// </summary>
    public interface IFileViewManager
    {
        event EventHandler DownloadFailed;

        event EventHandler UploadFailed;

        event EventHandler DocumentChanged;

        event EventHandler BoxFilesListChanged;

        event EventHandler<MetricsEventArgs> SendMetrics;

        event EventHandler FileTransferCompleted;

        bool ActiveDocumentIsBoxFile { get; }

        bool IsSaveAsOperation { get; }

        void QueueDownload(BoxResource resource, string downloadPath = null, string mergePath = null);

        void OnDocumentChanged();

        void ViewOnBox();

        void ProcessDownloads(bool downloadWithRefresh = false);

        /// <summary>
        /// fileFormat is typed object, so the compiler does not check what is passed.
        /// </summary>
        void QueueUpload(string fileName, string path, object fileFormat, BoxFile destinationFile, BoxFolder destinationFolder, bool isShareRequest, bool isViewRequest);

        void ProcessUploads();

        bool Save(bool viewOnBox = false);

        void InitiateUpload(bool viewOnBox);

        string CurrentFileName();

        BoxFile CurrentActiveBoxFile();
    }
}
