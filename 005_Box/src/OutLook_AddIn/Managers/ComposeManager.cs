using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using CalvaVan.Reporter;
using Box.Backstage;
using Box.Backstage.Managers;
using Box.Backstage.Models;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.GlobalLibrary;
using Box.OutLook_AddIn.Controls;
using Box.OutLook_AddIn.Forms;
using Microsoft.Office.Interop.Outlook;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Box.OutLook_AddIn.Managers
{
    public class ComposeManager
    {
        public EventHandler<UserActionEventArgs> UserAction;

        private const string uploadDestinationFolderNotFoundErrorMessageKey = "UploadDestinationFolderNotFound";

        public bool UploadAttachmentsToBox { get; set; }
        public bool DefaultUploadChoiceSet { get; set; }
            
        /// <summary>
        /// Holds the current dialog that can be shown to process the upload
        /// </summary>
        private ComposeUploadDialog _uploadDialog;

        /// <summary>
        /// Contains a list of remaining uploads left to perform, that have been stored locally
        /// and are waiting to be uploaded to destination
        /// </summary>
        private readonly List<BoxUploadRequest> _uploadRequests = new List<BoxUploadRequest>();
            
        /// <summary>
        /// A flag used to determine whether or not the the file picker has been shown
        /// </summary>
        private bool _filePickerShown = false;

        /// <summary>
        /// Semaphore to ensure one thread writes to the email message at a time
        /// </summary>
        private readonly Semaphore _writeToEmailSemaphore;
        private readonly Semaphore _sharedLinkFetchedSemaphore;
        private int _numSharedLinkFetched = 0;

        /// <summary>
        /// Popup that displays activity for shared links.
        /// </summary>
        private LoadingIndicator _loadingIndicator;

        /// <summary>
        /// If the user shows the file picker, we need to store the access level they want to
        /// with the files in order to save if for future uploads
        /// </summary>
        private BoxSharedLinkAccessType _accessTypeForThisEmail;

        private string _destinationFolderId;
        
        private readonly IBoxClientService clientService;
        private readonly IDataStoreService dataStoreService;
        private readonly IMessageService messageService;
        
        public MailItem Message { get; private set; }

        public ComposeManager(IDataStoreService dataStoreService, IBoxClientService clientService, MailItem message, IMessageService messageService)
        {
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
            this.messageService = messageService;
            Message = message;
            UploadAttachmentsToBox = false;
            DefaultUploadChoiceSet = false;
            _writeToEmailSemaphore = new Semaphore(1, 1);
            _sharedLinkFetchedSemaphore = new Semaphore(1, 1);

            LoginViewManager.UserLoggedIn += LoginViewManager_UserLoggedIn;
        }
        
        #region Public methods

        public void AttachmentAdded(Attachment attachment, ref bool cancel)
        {
            bool uploadIsDefaultBehavior;

            // Prevents calendar from being wrongly captured by add-in
            try
            {
                // Attachments without a temporary file path, or ones that throw when asked for it,
                // are left to Outlook untouched.
                if (attachment.GetTemporaryFilePath() == null)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            // Only attempt to upload attachments if user is logged in and option is set
            if (LoginViewManager.UserIsAuthenticated() && dataStoreService.Settings.UseBoxWhenAttachingFile != UseBoxWhenAttachingFileEnum.Never)
            {
                uploadIsDefaultBehavior = dataStoreService.Settings.UseBoxWhenAttachingFile == UseBoxWhenAttachingFileEnum.Always;

                // Prompt user for preference only if a choice has not already been made, default behavior is to not upload 
                // and prompt is not disabled
                if (!DefaultUploadChoiceSet && !uploadIsDefaultBehavior && !CommonFunctions.OutlookPromptDisabled())
                {
                    UploadAttachmentsPrompt promptDialog = new UploadAttachmentsPrompt(this, attachment.FileName);
                    // The prompt is shown while holding the write semaphore so no background link
                    // insertion runs into the message while the user is deciding. A visible upload
                    // dialog is minimized first so it doesn't cover the prompt.
                    _writeToEmailSemaphore.WaitOne();
                    if (_uploadDialog != null && _uploadDialog.Visible)
                    {
                        _uploadDialog.WindowState = FormWindowState.Minimized;
                        _uploadDialog.TopMost = false;
                    }
                    promptDialog.ShowDialog();
                    _writeToEmailSemaphore.Release();
                }

                // Choice is default behavior, or user made a choice which we stored in UploadAttachmentsToBox
                if (UploadAttachmentsToBox || uploadIsDefaultBehavior)
                {
                    // Cancel the event so we can remote the attachment from the email
                    cancel = true;

                    // Copy the attachment to a local directory and upload it from there
                    UploadFileAndAttach(SaveAttachmentLocally(attachment));
                }
            }
        }

        public void UploadFileAndAttach(string path)
        {
            Logging.LogDebug("Upload and Attach {0}", path);

            // We only want to show the folder picker once per email - we will get multiple calls to add attachment with inline
            // attachments, and we don't want to have to pick the destination/version access type for each one
            if (!_filePickerShown)
            {
                Logging.LogDebug("Show file picker");
                _destinationFolderId = (dataStoreService.Settings.DefaultFolderSet) ? dataStoreService.Settings.CustomFolderLocation : null;
                try
                {
                    _writeToEmailSemaphore.WaitOne();
                    IFolderPickerWithAccessResult result = FilePickerViewManager.ShowFolderPickerWithAccess(_destinationFolderId);
                    if (result != null)
                    {
                        Logging.LogDebug("Got result from file picker");
                        _accessTypeForThisEmail = result.AccessType; //Store in our email for future uploads
                        _destinationFolderId = result.SelectedFolder.Id;
                        _filePickerShown = true; 
                    }
                    else
                    {
                        Logging.LogInfo("Didn't get location from file picker");
                    }
                }
                catch(Exception ex)
                {
                    messageService.ShowDialog(MessageBoxButtons.OK, uploadDestinationFolderNotFoundErrorMessageKey, null, null, null, null);
                    Logging.LogException(ex, "Error trying to get the FolderPicker result in folder " + _destinationFolderId);
                }
                finally
                {
                    _writeToEmailSemaphore.Release();
                }
            }

            // Without a chosen destination the file is dropped from the flow; the attachment was
            // already cancelled by the caller.
            if (_filePickerShown)
            {
                Logging.LogDebug("Prepare upload task and process uploads");

                _uploadRequests.Add(new BoxUploadRequest
                {
                    Destination = new BoxFolder {Id = _destinationFolderId},
                    AccessType = _accessTypeForThisEmail,
                    Path = path,
                    Status = UploadStatus.Starting,
                    FileName = Path.GetFileName(path)
                });

                ProcessUploads();
            }
        }

        public void AttachBoxResource(IAddFromBoxPickerResult pickerResult)
        {
            // Get and show the loading indicator
            _loadingIndicator = new LoadingIndicator();

            // Reset the number of shared link fetch complete so we can track it must match pickerResult.SelectedResources.Count once we've gotten them all
            _numSharedLinkFetched = 0;
            List<BoxResource> resources = new List<BoxResource>();

            // Only show the loading indicator if the user has selected at least one file that doesn't already have the correct shared link
            bool shouldShowLoadingIndicator = pickerResult.SelectedResources.Any(resource => resource.SharedLink == null || (resource.SharedLink.EffectiveAccess.HasValue && resource.SharedLink.EffectiveAccess.Value != pickerResult.AccessType));

            foreach (var selectedResource in pickerResult.SelectedResources)
            {
                // Copy the reference to a new variable so the code will get the right link for the right resource when the thread runs
                BoxResource resource = selectedResource;

                // Each selected item is handled on a pool thread, and the finally block always
                // reports completion so the count reaches SelectedResources.Count even when a
                // fetch throws.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // Items whose existing link already has the requested access are reused
                        // without a server call, which matches the test that decides whether the
                        // loading indicator is needed.
                        if (resource.SharedLink != null && resource.SharedLink.EffectiveAccess != null && resource.SharedLink.EffectiveAccess.Value == pickerResult.AccessType)
                        {
                            lock (resources)
                            {
                                resources.Add(resource);
                            }
                            return;
                        }

                        BoxResource data;
                        BoxSharedLinkRequest request = new BoxSharedLinkRequest
                        {
                            Access = pickerResult.AccessType.ToString()
                        };

                        if (resource is BoxFile)
                        {
                            data = clientService.CreateSharedLink(resource.Id, request, false, Constants.ShareFields).ResponseObject;
                        }
                        else
                        {
                            data = (clientService.CreateSharedFolderLink(resource.Id, request, false, Constants.ShareFields).ResponseObject);
                        }

                        if (data != null && data.SharedLink != null && !string.IsNullOrWhiteSpace(data.SharedLink.Url))
                        {
                            lock (resources)
                            {
                                resources.Add(data);
                            }
                        }
                    }
                    catch (BoxException ex)
                    {
                        if (ex.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // user either no longer has permissions to create shared links, or other access denied.
                            LoginViewManager.Logout();
                        }
                        else if (ex.StatusCode == HttpStatusCode.Forbidden)
                        {
                            // user either no longer has permissions to create shared links, or other notification conditions.
                            _writeToEmailSemaphore.WaitOne();
                            messageService.ShowDialog(MessageBoxButtons.OK, "SharedLinkForbidden", null, null, null, null);
                            _writeToEmailSemaphore.Release();
                        }
                        else
                        {
                            _writeToEmailSemaphore.WaitOne();
                            messageService.ShowDialog(MessageBoxButtons.OK, "ErrorCannotGenerateSharedLink", null, null, null, null);
                            _writeToEmailSemaphore.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    }
                    finally
                    {
                        SharedLinkRetrievalComplete(pickerResult.SelectedResources.Count, resources);
                    }
                });
            }

            if (shouldShowLoadingIndicator)
            {
                // ShowDialog blocks here until the last worker calls CloseWindow. If every item
                // was reused, no dialog is shown at all.
                _loadingIndicator.ShowDialog();
            }
        }

        public bool ContainsPendingUploads()
        {
            // Requests still creating a link are not counted as pending.
            return _uploadRequests.Any(request => request.Status == UploadStatus.Starting || request.Status == UploadStatus.Uploading);
        }

        public void CancelAllUploads()
        {
            // Only sources whose token can be cancelled are cancelled and marked Canceled; a
            // request that has not started yet has no token and would throw here.
            foreach (BoxUploadRequest uploadRequest in _uploadRequests)
            {
                if (uploadRequest.CancellationToken.Token.CanBeCanceled)
                {
                    uploadRequest.CancellationToken.Cancel();
                    uploadRequest.Status = UploadStatus.Canceled;
                }
            }
        }
        #endregion
        
        private void ProcessUploads()
        {
            Logging.LogDebug("ProcessUploads");
            // Show the dialog if it's hidden first time
            ShowUploadDialog();

            // Only requests still in Starting are launched, so calling this again for each new
            // attachment does not restart uploads already running or finished.
            foreach (BoxUploadRequest uploadRequest in _uploadRequests)
            {
                // Start any uploads that are not currently running
                if (uploadRequest.Status == UploadStatus.Starting)
                {
                    uploadRequest.Status = UploadStatus.Uploading;
                    uploadRequest.Progress = new BoxProgress();
                    uploadRequest.CancellationToken = new CancellationTokenSource();
                    Upload(uploadRequest);
                }
            }
        }
        
        /// <summary>
        /// Show the upload dialog 
        /// </summary>
        private void ShowUploadDialog()
        {
            if (_uploadDialog == null || ! _uploadDialog.Visible)
            {
                _uploadDialog = new ComposeUploadDialog(this);
            }

            _uploadDialog.Show();
            _uploadDialog.InvokeShowInForeground();
        }

        /// <summary>
        /// All background tasks for fetching shared links calls this method when it's complete (both in success and error 
        /// cases). When there are no more links to fetch, shared links will be added to email and also loading indicator will be closed.
        /// </summary>
        /// <param name="totalJobs">total number of shared link to fetch</param>
        private void SharedLinkRetrievalComplete(int totalJobs, List<BoxResource> resources)
        {
            try
            {
                // The counter is shared by all pool threads started in AttachBoxResource, so the
                // increment and the comparison against totalJobs must happen under this semaphore,
                // or two workers could both miss or both hit the total.
                _sharedLinkFetchedSemaphore.WaitOne();
                _numSharedLinkFetched++;

                // The last worker to finish inserts every collected link in one call and closes
                // the indicator. Failed fetches still count, so three selected items with one
                // failure insert two links once the third worker completes.
                if (_numSharedLinkFetched == totalJobs)
                {
                    InsertLinksIntoMessage(resources);
                    _loadingIndicator.CloseWindow();
                }
            }
            finally
            {
                _sharedLinkFetchedSemaphore.Release();
            }
        }

        /// <summary>
        /// A retry replaces the progress control and gets a fresh progress object and token, since
        /// the old token may already be cancelled. AsNewVersion uploads over request.File, which
        /// HandleNameConflict set.
        /// </summary>
        private void progressControl_RetryUpload(object sender, EventArgs e)
        {
            RetryUploadEventArgs args = e as RetryUploadEventArgs;
            ComposeUploadProgressControl progressControl = sender as ComposeUploadProgressControl;

            if (progressControl != null && args != null && args.Request != null)
            {
                _uploadDialog.RemoveProgressControl(progressControl);
                
                // Show the dialog to display that we're retrying
                ShowUploadDialog();

                BoxUploadRequest request = args.Request;
                request.Progress = new BoxProgress();
                request.CancellationToken = new CancellationTokenSource();

                request.Status = UploadStatus.Uploading;

                if (args.AsNewVersion)
                {
                    Upload(request, false);
                }
                else
                {
                    Upload(request);
                }
            }
        }

        /// <summary>
        /// Writes the links into the message on the add-in's main thread, holding the write semaphore;
        /// it is released even when the insert throws.
        /// </summary>
        private void InsertLinksIntoMessage(List<BoxResource> resources)
        {
            _writeToEmailSemaphore.WaitOne();
            try
            {
                Globals.ThisAddIn.InvokeFuncOnMainThread(new Action<IEnumerable<BoxResource>, MailItem, bool>(CommonUtils.InsertLinks), resources, Message, false);
            }
            finally
            {
                _writeToEmailSemaphore.Release();
            }
        }

        /// <summary>
        /// Adds the current upload task to the current list of tasks to monitor
        /// </summary>
        private void Upload(BoxUploadRequest request, bool newFileUpload = true)
        {
            ComposeUploadProgressControl progressControl = _uploadDialog.AddNewUploadControl(request);
            progressControl.RetryUpload += progressControl_RetryUpload;

            Task<IBoxResponse<BoxFile>> task = null;

            try
            {
                if (newFileUpload)
                {
                    task = clientService.UploadFile(request.Path, request.FileName, request.Destination,request.CancellationToken.Token, request.Progress);
                }
                else
                {
                    task = clientService.UploadNewVersion(request.Path, request.FileName, request.File.Id, request.CancellationToken.Token, request.Progress);
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                request.Status = UploadStatus.Exception;
                HandleUploadException(ex, progressControl, request);
            }

            if (task != null)
            {
                task.ContinueWith(t =>
                {
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    // Only a task that finished without cancellation or fault is read through
                    // t.Result, because reading Result on a faulted task would throw again inside
                    // the continuation.
                    if (t.Status != TaskStatus.Canceled && t.Exception == null && t.Result != null && t.Result.ResponseObject != null)
                    {
                        Logging.LogDebug("Upload task succedded. File[{0}]", request.FileName);
                        request.File = t.Result.ResponseObject;

                        request.Status = UploadStatus.CreatingLink;

                        progressControl.UpdateProgressWithSuccess(t.Result.ResponseObject);
                        GenerateAndInsertSharedLink(request, progressControl);

                        OnUserAction(new UserActionEventArgs(EventType.UploadFile.ToString(), false, string.Empty, stopWatch.ElapsedMilliseconds));
                    }
                    else
                    {
                        if (t.Status == TaskStatus.Canceled)
                        {
                            Logging.LogDebug("Upload task cancelled. File[{0}]", request.FileName);

                            request.Status = UploadStatus.Canceled;
                            progressControl.CancelUpload();
                        }
                        else
                        {
                            Logging.LogDebug("Upload task failed. File[{0}]. Task Status[{1}]",request.FileName, t.Status);
                            Logging.LogException(t.Exception, Logging.GetModuleAndMethodName());

                            request.Status = UploadStatus.Exception;
                            HandleUploadException(t.Exception, progressControl, request);

                            OnUserAction(new UserActionEventArgs(EventType.UploadFile.ToString(), true, CommonUtils.GetExceptionDetails(t.Exception), stopWatch.ElapsedMilliseconds));
                        }
                    }
                });
            }
        }

        public void CloseUploadDialog()
        {
            if (_uploadDialog != null && _uploadDialog.Visible)
            {
                _uploadDialog.Close();
            }
        }

        private void OnUserAction(UserActionEventArgs e)
        {
            UserAction?.Invoke(this, e);
        }

        private void HandleUploadException(Exception ex, ComposeUploadProgressControl progressControl, BoxUploadRequest request)
        {
            // The upload task usually wraps the service error in an AggregateException, so the
            // inner exception is checked when the outer one is not a BoxException.
            BoxException bex = ex as BoxException;

            if (bex == null)
            {
                bex = ex.InnerException as BoxException;
            }

            if (bex != null)
            {
                // A conflict means a file with this name already exists in the destination, so
                // instead of failing it is checked to see whether it is the same content.
                if (bex.StatusCode == HttpStatusCode.Conflict)
                {
                    HandleNameConflict(progressControl, request);
                }
                else
                {
                    progressControl.UploadFailed(bex);

                    if (bex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // user either no longer has permissions to upload, or other access denied.
                        LoginViewManager.Logout();
                    }
                }
            }
            else
            {
                progressControl.UploadFailed(ex.InnerException);
            }
        }

        private void GenerateAndInsertSharedLink(BoxUploadRequest request, ComposeUploadProgressControl progressControl)
        {
            // If the uploaded file already carries a link with the requested access, it is
            // inserted directly without creating a new link.
            BoxSharedLink sharedLink = request.File.SharedLink;

            if (sharedLink != null && sharedLink.Access.HasValue)
            {
                if (sharedLink.Access.Value == request.AccessType)
                {
                    InsertLinksIntoMessage(new List<BoxResource> { request.File });
                    _uploadDialog.RemoveProgressControl(progressControl);

                    return;
                }
            }

            {
                try
                {
                    // Create the BoxSharedLinkRequest with the access type
                    BoxSharedLinkRequest sharedLinkRequest = new BoxSharedLinkRequest
                    {
                        Access = request.AccessType.ToString()
                    };

                    // Call the EndPoint to create the link (could take a few seconds)
                    var sharedLinkResponse = clientService.CreateSharedLink(request.File.Id, sharedLinkRequest, false, Constants.ShareFields);

                    if (sharedLinkResponse != null && sharedLinkResponse.ResponseObject != null)
                    {
                        // keep reference to file in serialized object
                        request.File = sharedLinkResponse.ResponseObject;
                        request.Status = UploadStatus.Complete;

                        // Links are written to the message on the add-in's main thread, one writer
                        // at a time, under the same semaphore the prompts and picker use.
                        InsertLinksIntoMessage(new List<BoxResource> { request.File });
                        _uploadDialog.RemoveProgressControl(progressControl);
                    }
                }
                catch (BoxException ex)
                {
                    if (ex.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // user either no longer has permissions to create shared links, or other access denied.
                        LoginViewManager.Logout();
                    }

                    progressControl.SharedLinkGenerationFailed(ex);
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            }
        }

        /// <summary>
        /// Determine if the file with the same name is the same file. If we determine the file has a conflict on
        /// name, but is a different file, change the display to help user understand to switch to new version.
        /// </summary>
        private void HandleNameConflict(ComposeUploadProgressControl progressControl, BoxUploadRequest request)
        {
            // The folder listing and hash comparison run on a pool thread so the continuation that
            // reported the conflict does not wait on network calls.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // List the folder items to see if we can find the file already uploaded to determine what conflict error to show.
                    var parentFolderItems = clientService.GetFolderItems(request.Destination.Id, Constants.SearchFieldsExpanded).ResponseObject;

                    if (parentFolderItems != null && parentFolderItems.entries != null)
                    {
                        // Names are compared case-insensitively, and only files match, so a folder
                        // with the same name still ends in a conflict failure.
                        BoxResource foundFile = parentFolderItems.entries.FirstOrDefault(file => file.Name.Equals(request.FileName, StringComparison.InvariantCultureIgnoreCase) && file is BoxFile);

                        if (foundFile != null)
                        {
                            request.File = (BoxFile)foundFile;

                            // Matching SHA-1 of the local copy and the stored file means the same
                            // content, so its link is reused instead of uploading again.
                            if (request.File.Sha1.Equals(request.Path.GetSha1(), StringComparison.InvariantCultureIgnoreCase))
                            {
                                // We can trust that the file we found has the same hash, make it process the sharedlinks
                                GenerateAndInsertSharedLink(request, progressControl);
                            }
                            else
                            {
                                // Found file with same name but diff sha1, we will have to do new version.
                                progressControl.UpdateWithNewVersionLink();
                                _uploadDialog.InvokeShowInForeground();
                            }
                        }
                        else
                        {
                            // A conflict with no matching file found is rethrown so the catch
                            // below reports it as an upload failure.
                            throw new BoxException {StatusCode = HttpStatusCode.Conflict};
                        }
                    }
                    else
                    {
                        throw new BoxException { StatusCode = HttpStatusCode.Conflict };
                    }
                }
                catch (Exception ex)
                {
                    _uploadDialog.InvokeShowInForeground();
                    progressControl.UploadFailed(ex);
                }
            });
        }


        #region Properties

        /// <summary>
        /// Both managers are looked up on each access rather than stored, so this class always uses
        /// whatever the service locator currently returns.
        /// </summary>
        private static IFilePickerViewManager FilePickerViewManager
        {
            get
            {
                return Backstage.Services.ServiceLocator.Instance.GetService<IFilePickerViewManager>();
            }
        }

        private static ILoginViewManager LoginViewManager
        {
            get
            {
                return Backstage.Services.ServiceLocator.Instance.GetService<ILoginViewManager>();
            }
        }

        #endregion

        private string SaveAttachmentLocally(Attachment attachment)
        {
            // The copy is named after the attachment inside the temp folder, so two attachments
            // with the same name on one message write to the same path.
            string attachmentPath = Path.Combine(dataStoreService.TempFolderPath(), attachment.FileName);
            attachment.SaveAsFile(attachmentPath);
            return attachmentPath;
        }

        /// <summary>
        /// Logging in to another account clears the chosen destination and upload choice, since a
        /// folder ID from the previous account may not exist for the new one.
        /// </summary>
        private void LoginViewManager_UserLoggedIn(object sender, EventArgs e)
        {
            // Reset these settings when user logs in to new account
            _filePickerShown = false;
            DefaultUploadChoiceSet = false;
        }
    }

    /// <summary>
    /// This class is just meant to contain the data we will need when making the call to upload to Box
    /// </summary>
    public class BoxUploadRequest
    {
        public string FileName { get; set; }
        public string Path { get; set; }
        public BoxFile File { get; set; }
        public BoxFolder Destination { get; set; }
        public BoxSharedLinkAccessType AccessType { get; set; }
        public UploadStatus Status { get; set; }
        public CancellationTokenSource CancellationToken { get; set; }
        public IBoxProgress<int> Progress { get; set; }
    }
}
