using Box.FileSharing;
using Box.OutLook_AddIn.Controls;
using Box.OutLook_AddIn.Forms;
using Box.OutLook_AddIn.Managers;
using Box.Backstage.Services;
using Box.GlobalLibrary;
using Box.Backstage.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using OutlookAppGlobals = Box.OutLook_AddIn.Globals;
using CommonUtils = Box.OutLook_AddIn.CommonUtils;
using OutlookUtils = Box.OutLook_AddIn.Util.OutlookUtils;
using Box.Backstage;
using Box.OutLook_AddIn.Util;
using Marshal = Box.OutLook_AddIn.Marshal;

namespace Box.Backstage.Managers
{
	/// <summary>
	/// Class that manages the Read view uploads, open dialogs and updates upload progress of each upload request
	/// </summary>
	public class ReadEmailViewManager
	{
		/// <summary>
		/// UserAction event will be fired to notifies the application(Outlook) on user actions in the AddIn.
		/// The caller process can subscribe to this event and does the event handling upon receiving this event
		/// </summary>
		public EventHandler<UserActionEventArgs> UserAction;

		/// <summary>
		/// Filled from the thread-pool work item in UploadAttachments and cleared at the start of
		/// each inspector or explorer upload. CancelAllUploads and ContainsPendingUploads read it.
		/// </summary>
		private readonly List<BoxUploadRequest> _uploadRequests = new List<BoxUploadRequest>();
		private ReadUploadDialog _uploadForm;

		/// <summary>
		/// Gets the login view model.
		/// </summary>
		/// <value>
		/// The login view model.
		/// </value>
		private ILoginViewManager LoginViewManager
		{
			get
			{
				return ServiceLocator.Instance.GetService<ILoginViewManager>();
			}
		}
		/// <summary>
		/// Gets the file picker view model.
		/// </summary>
		/// <value>
		/// The file picker view model.
		/// </value>
		private IFilePickerViewManager FilePickerViewManager
		{
			get
			{
				return ServiceLocator.Instance.GetService<IFilePickerViewManager>();
			}
		}

		/// <summary>
		/// Service classes that provide services by abstracting
		/// the interactions with the Box .Net client library
		/// </summary>
		private readonly IBoxClientService clientService;
		private readonly IDataStoreService dataStoreService;

		/// <summary>
		/// Constructor to initialize the context object
		/// </summary>
		/// <param name="dataStoreService">The data store service to perform temporary directory and file read/delete operations</param>
		/// <param name="clientService"> The box client service to upload the file</param>
		public ReadEmailViewManager(IDataStoreService dataStoreService, IBoxClientService clientService)
		{
			this.dataStoreService = dataStoreService;
			this.clientService = clientService;
		}

		/// <summary>
		/// Opens the upload dialog and upload the attachments.
		/// </summary>
		/// <param name="attachments">attachments selected by the user for uploading.</param>
		public void OpenUploadDialogAndUploadAttachments(IEnumerable<Microsoft.Office.Interop.Outlook.Attachment> attachments)
		{
			// Count() enumerates the sequence once here, and UploadAttachments enumerates it again
			// on the thread pool.
			int attachmentsCount = attachments.Count();
			var destination = FilePickerViewManager.ShowFolderPicker(attachmentsCount);
			if (destination != null)
			{
				// The dialog must exist before UploadAttachments runs, because Upload adds each
				// progress control to _uploadForm.
				_uploadForm = new ReadUploadDialog(this, attachmentsCount);
				UploadAttachments(attachments, destination);
				// ShowDialog blocks until the dialog closes, while the queued uploads keep running
				// on the thread pool.
				_uploadForm.ShowDialog();
			}
		}

		/// <summary>
		/// Handler for User action Events
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserActionHandler(object sender, UserActionEventArgs e)
		{
			OnUserAction(e);
		}

		/// <summary>
		/// Queues one work item per call. Inline attachments are skipped, and each other attachment
		/// is saved to the temp folder before its upload starts. A null sequence queues nothing.
		/// </summary>
		private void UploadAttachments(IEnumerable<Microsoft.Office.Interop.Outlook.Attachment> attachments, BoxFolder destination)
		{
			if (attachments != null)
			{
				// The upload is in a thread pool, as the async upload method that is inside uses calls to blocking methods (File.ReadAllBytes for example)
				ThreadPool.QueueUserWorkItem((state) =>
				{
					try
					{
						Logging.LogDebug("Upload attachments enter");
						foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in attachments)
						{
							if (!OutlookUtils.IsInline(attachment))
							{

								// SaveAttachment runs before the request is added, so a name it
								// rejects never becomes a request.
								var request = new BoxUploadRequest
								{
									FileName = attachment.FileName,
									Path = SaveAttachment(attachment),
									Destination = destination,
									Status = UploadStatus.Starting,
									CancellationToken = new CancellationTokenSource(),
									Progress = new BoxProgress()
								};
								lock (_uploadRequests)
								{
									_uploadRequests.Add(request);
								}
								Logging.LogDebug("Upload attachment request");
								Upload(request, true);
							}
						}
						Logging.LogDebug("Upload attachments exit");
					}
					catch (Exception ex)
					{
						// An exception ends the loop, so the remaining attachments of this batch
						// are not uploaded.
						Logging.LogException(ex, "exception during upload", Logging.GetModuleAndMethodName(1));
					}
				});
			}
		}

		/// <summary>
		/// A null message, such as a selected item that is not a MailItem, is ignored.
		/// </summary>
		private void UploadAttachments(Microsoft.Office.Interop.Outlook.MailItem message, BoxFolder destination)
		{
			if (message != null)
			{
				UploadAttachments(GetAttachments(message), destination);
			}
		}

		public void UploadAttachmentsFromInspector()
		{
			//This invocation comes multiple times when we expand the mail from Inbox
			//So clearing to avoid duplicate entries in the file share uploadrequests
			lock (_uploadRequests)
			{
				_uploadRequests.Clear();
			}

			Microsoft.Office.Interop.Outlook.Inspector inspector = OutlookAppGlobals.ThisAddIn.Application.ActiveInspector();
			if (inspector != null)
			{
				Microsoft.Office.Interop.Outlook.MailItem message = inspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
				if (message != null)
				{
					// The finally releases the message and inspector only after ShowDialog
					// returns, so both stay referenced while the dialog is open.
					try
					{
						int attachmentsCount = OutlookUtils.ValidAttachmentsCount(message);
						var destination = FilePickerViewManager.ShowFolderPicker(attachmentsCount);
						if (destination != null)
						{
							Logging.LogDebug("UploadDialog from Inspector Enter");
							_uploadForm = new ReadUploadDialog(this, attachmentsCount);
							UploadAttachments(message, destination);
							_uploadForm.ShowDialog();
							Logging.LogDebug("UploadDialog from Inspector Exit");
						}
					}
					finally
					{
						//cleanup
						Marshal.ReleaseComObject(message);
						message = null;
						Marshal.ReleaseComObject(inspector);
						inspector = null;
					}
				}
			}
		}

		public void UploadAttachmentsFromExplorer(int attachmentCount)
		{
			//This invocation comes multiple times when we expand the mail from Inbox
			//So clearing to avoid duplicate entries in the file share uploadrequests
			lock (_uploadRequests)
			{
				_uploadRequests.Clear();
			}

			Microsoft.Office.Interop.Outlook.Explorer explorer = OutlookAppGlobals.ThisAddIn.Application.ActiveExplorer();
			if (explorer != null)
			{
				var destination = FilePickerViewManager.ShowFolderPicker(attachmentCount);
				if (destination != null)
				{
					_uploadForm = new ReadUploadDialog(this, attachmentCount);
					// Each selected mail gets its own thread-pool work item. Items that are not
					// mail become null and are skipped.
					foreach (object item in explorer.Selection)
					{
						UploadAttachments(item as Microsoft.Office.Interop.Outlook.MailItem, destination);
					}

					_uploadForm.ShowDialog();
				}
			}
		}

		/// <summary>
		/// Signals every tracked request. The upload continuation sets Status to Canceled when the
		/// task ends canceled.
		/// </summary>
		public void CancelAllUploads()
		{
			lock (_uploadRequests)
			{
				foreach (BoxUploadRequest request in _uploadRequests)
				{
					if (request.CancellationToken.Token.CanBeCanceled)
					{
						request.CancellationToken.Cancel();
					}
				}
			}
		}

		public bool ContainsPendingUploads()
		{
			// Only Starting and Uploading count as pending. Complete, Canceled and Exception do
			// not.
			lock (_uploadRequests)
			{
				return _uploadRequests.Any(request => request.Status == UploadStatus.Starting || request.Status == UploadStatus.Uploading);
			}
		}

		/// <summary>
		/// Acts only while the dialog is visible. The old control is removed and Upload adds a new
		/// one, so each attempt gets a fresh control, progress object and token.
		/// </summary>
		private void progressControl_RetryUpload(object sender, EventArgs e)
		{
			var eventArgs = e as RetryUploadEventArgs;
			var progressControl = sender as ReadUploadProgressControl;
			if (_uploadForm != null && _uploadForm.Visible &&
				progressControl != null && eventArgs != null && eventArgs.Request != null)
			{
				_uploadForm.RemoveProgressControl(progressControl);
				var request = eventArgs.Request;

				request.Progress = new BoxProgress();
				// A CancellationTokenSource cannot be reset once cancelled, so every retry needs a
				// new one.
				request.CancellationToken = new CancellationTokenSource();
				request.Status = UploadStatus.Starting;
				// A new-version upload targets request.File, which HandleNameConflict set from the
				// clashing file.
				if (eventArgs.AsNewVersion)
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
		/// Raises the event UserAction. 
		/// This lets the AddIn to notifies the application(Outlook) about user actions in the Box window.
		/// </summary>
		/// <param name="e">Event Args object to send along with event containing the user action info.</param>
		private void OnUserAction(UserActionEventArgs e)
		{
			// Copying to a local keeps an unsubscribe between the null check and the call from
			// causing a null reference.
			var handler = UserAction;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Called from the thread pool for first uploads and from the retry handler. Nothing is
		/// uploaded if AddNewUploadControl returns null.
		/// </summary>
		private void Upload(BoxUploadRequest request, bool newFileUpload = true)
		{
			Stopwatch watch = new Stopwatch();
			watch.Start();
			string userActionName;
			bool error = false;
			string errorDetails = string.Empty;
			var uploadControl = _uploadForm.AddNewUploadControl(request);
			if (uploadControl != null)
			{
				uploadControl.RetryUpload += progressControl_RetryUpload;
				Task<IBoxResponse<BoxFile>> uploadFileTask = null;
				if (newFileUpload)
				{
					userActionName = CalvaVan.Reporter.EventType.UploadFileFinished.ToString();
				}
				else
				{
					userActionName = CalvaVan.Reporter.EventType.UploadNewVersionFinished.ToString();
				}

				try
				{
					if (newFileUpload)
					{
						uploadFileTask = clientService.UploadFile(request.Path, request.FileName,
							request.Destination, request.CancellationToken.Token,
							request.Progress);
					}
					else
					{
						uploadFileTask = clientService.UploadNewVersion(request.Path, request.FileName,
						   request.File.Id, request.CancellationToken.Token,
						   request.Progress);
					}
				}
				catch (Exception ex)
				{
					// A synchronous throw while starting the upload is handled like a faulted
					// task.
					request.Status = UploadStatus.Exception;
					HandleException(ex, uploadControl, request);
				}

				if (uploadFileTask != null)
				{
					uploadFileTask.ContinueWith((task) =>
					{
						// The order matters: Result is only read after Canceled and Exception are
						// ruled out, because reading Result of a faulted task throws.
						if (task.Status != TaskStatus.Canceled && task.Exception == null && task.Result != null && task.Result.ResponseObject != null)
						{
							request.File = task.Result.ResponseObject;
							request.Status = UploadStatus.Complete;
							uploadControl.UpdateProgressWithSuccess();

							// We can delete files right away after upload, because SDK makes a copy of the stream in memory
							CommonFunctions.DeleteFile(request.Path);

							OnUserAction(new UserActionEventArgs(userActionName, error, errorDetails, watch.ElapsedMilliseconds));
						}
						else if (task.Status == TaskStatus.Canceled)
						{
							// The temp file is only deleted on success, so after a cancel or
							// failure a retry can read request.Path again.
							request.Status = UploadStatus.Canceled;
							uploadControl.CancelUpload();
							OnUserAction(new UserActionEventArgs(userActionName, error, UploadStatus.Canceled.ToString(), watch.ElapsedMilliseconds));
						}
						else
						{
							request.Status = UploadStatus.Exception;
							// task.Exception is an AggregateException, so HandleException finds a
							// BoxException through InnerException.
							HandleException(task.Exception, uploadControl, request);

							string exDetails = CommonUtils.GetExceptionDetails(task.Exception);
							OnUserAction(new UserActionEventArgs(userActionName, error, exDetails, watch.ElapsedMilliseconds));
						}
					});
				}
			}
			watch.Stop();
		}

		/// <summary>
		/// Checks the exception and one level of InnerException for a BoxException. 409 goes to
		/// name-conflict handling, and 401 reports the failure and then logs out. Other failures
		/// report ex.InnerException rather than ex.
		/// </summary>
		private void HandleException(Exception ex, ReadUploadProgressControl progressControl, BoxUploadRequest request)
		{
			BoxException boxException = ex as BoxException;
			if (boxException == null)
			{
				boxException = ex.InnerException as BoxException;
			}
			if (boxException != null)
			{
				if (boxException.StatusCode == HttpStatusCode.Conflict)
				{
					HandleNameConflict(progressControl, request);
				}
				else
				{
					progressControl.UploadFailed(boxException);
					if (boxException.StatusCode == HttpStatusCode.Unauthorized)
					{
						LoginViewManager.Logout();
					}
				}
			}
			else
			{
				progressControl.UploadFailed(ex.InnerException);
			}
		}

		/// <summary>
		/// Runs on the thread pool because GetFolderItems is read synchronously through
		/// ResponseObject.
		/// </summary>
		private void HandleNameConflict(ReadUploadProgressControl progressControl, BoxUploadRequest request)
		{
			ThreadPool.QueueUserWorkItem((state) =>
			{
				try
				{
					//Get the collection of files in the parent folder
					var parentFolderItems = clientService.GetFolderItems(request.Destination.Id, Constants.SearchFieldsExpanded).ResponseObject;
					// Only a file whose name matches ignoring case counts as the clash; a folder
					// with the same name is ignored.
					if (parentFolderItems != null && parentFolderItems.entries != null)
					{
						//Find if any existing entry in the destination folder has the same file name
						var sameNameEntry = parentFolderItems.entries.FirstOrDefault(file => file.Name.Equals(request.FileName, StringComparison.InvariantCultureIgnoreCase) && file is BoxFile);

						//if true, update the file details to move to a new existing version
						if (sameNameEntry != null)
						{
							request.File = sameNameEntry as BoxFile;
							// The Id of this file is what UploadNewVersion targets when the user
							// picks the new-version retry.
							progressControl.UpdateWithNewVersionLink();
						}
						else
						{
							CommonFunctions.DeleteFile(request.Path);
							progressControl.UploadFailed(new BoxException { StatusCode = HttpStatusCode.Conflict });
						}
					}
					else
					{
						// Once the temp file is deleted, this request can no longer be uploaded
						// from request.Path.
						CommonFunctions.DeleteFile(request.Path);

						//if Other instances of the App has already deleted the exising file from destination, consider this as file name conflict exception 
						//and report the upload as failed.
						progressControl.UploadFailed(new BoxException { StatusCode = HttpStatusCode.Conflict });
					}
				}
				catch (Exception ex)
				{
					CommonFunctions.DeleteFile(request.Path);
					//if delete or get folder items throws exception, consider it as Upload failed.
					progressControl.UploadFailed(ex);
				}
			});
		}

		/// <summary>
		/// Lazy iterator that reads message.Attachments afresh on each enumeration. The collection
		/// is released when enumeration ends or the enumerator is disposed.
		/// </summary>
		internal IEnumerable<Microsoft.Office.Interop.Outlook.Attachment> GetAttachments(Microsoft.Office.Interop.Outlook.MailItem message)
		{
			Microsoft.Office.Interop.Outlook.Attachments attachments = null;
			try
			{
				attachments = message.Attachments;
				if (attachments.Count > 0)
				{
					// Outlook collections are 1-based, so the index runs from 1 to Count
					// inclusive.
					for (int i = 1; i <= attachments.Count; i++)
					{
						Microsoft.Office.Interop.Outlook.Attachment attachment = null;
						try
						{
							attachment = attachments[i];
							// The finally releases this attachment as soon as the consumer moves
							// on, so it is usable only during its own iteration step.
							yield return attachment;
						}
						finally
						{
							if (attachment != null)
							{
								Marshal.ReleaseComObject(attachment);
								attachment = null;
							}
						}
					}
				}
			}
			finally
			{
				if (attachments != null)
				{
					Marshal.ReleaseComObject(attachments);
					attachments = null;
				}
			}
		}

		/// <summary>
		/// GetFileName drops directory parts, so "a\b.txt" is saved as "b.txt" in the temp folder.
		/// The check then rejects any name that still resolves elsewhere: ".." combines to the temp
		/// folder's parent, whose directory is the grandparent, so it throws ArgumentException.
		/// </summary>
		private string SaveAttachment(Microsoft.Office.Interop.Outlook.Attachment attachment)
		{
			var folder = this.dataStoreService.TempFolderPath();
			var path = Path.Combine(folder, Path.GetFileName(attachment.FileName));
			var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var targetFolder = (Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			// Trailing separators are trimmed and case is ignored, so "C:\Tmp\" and "c:\tmp"
			// compare equal.
			if (!string.Equals(baseFolder, targetFolder, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid attachment file name: " + attachment.FileName);
			}
			attachment.SaveAsFile(path);
			return path;
		}
	}
}
