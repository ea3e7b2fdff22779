/*
 * Manages the shared link of the Box file behind the active document for the sharing views. It
 * fetches file details on a thread pool worker, and it creates, changes, expires or removes the
 * link through the client service. Each successful result replaces the cached file through the
 * private _boxFile setter, which rebuilds AllowedAccessLevels, and then SharedLinkModified is
 * raised so listeners re-read SharedLink. Login and logout clear the cache, failures from link
 * changes are routed through HandleError, and the copy and show-form actions report telemetry
 * through UserAction.
 */
using Box.Backstage.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Box.Backstage.Managers
{
    public class ShareViewManager : ShareViewManagerBase, IShareViewManager
    {
        private IMessageService dialog;
        private readonly IBoxClientService clientService;

        /// <summary>
        /// Filled once by the constructor with four entries (open, company, collaborators, notset).
        /// The _boxFile setter indexes into it directly, so an access type without an entry here
        /// would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<BoxSharedLinkAccessType, AccessTypeWithLabel> _boxAccessTypes = new Dictionary<BoxSharedLinkAccessType, AccessTypeWithLabel>();
        /// <summary>
        /// Backing store for _boxFile. It is null before any fetch, after login or logout, and
        /// after a fetch finds no shared link.
        /// </summary>
        private BoxFile _boxFileObject;

        public event EventHandler SharedLinkModified;
        public event EventHandler<UserActionEventArgs> UserAction;

        public BoxSharedLink SharedLink
        {
            // Null whenever no file is cached, so callers such as HandlePermissionChange,
            // ShowDatePicker and CopyLink fail with NullReferenceException if they run before a
            // link has been loaded.
            get { return _boxFile == null ? null : _boxFile.SharedLink; }
        }

        /// <summary>
        /// FetchSharedLink sets this to true before queuing its worker, and the worker clears it on
        /// its own thread.
        /// </summary>
        public bool GettingSharedInfo { get; set; }

        public List<IAccessTypeWithLabel> AllowedAccessLevels { get; set; }

        /// <summary>
        /// Performs a linear search and returns 0 both when the list is null and when the type is
        /// absent. For example, if open and company are allowed the list is [open, company,
        /// notset]; company gives 1, while collaborators falls back to 0, which is the open entry.
        /// </summary>
        public int IndexForAccessLevel(BoxSharedLinkAccessType accessType)
        {
            if (AllowedAccessLevels != null)
            {
                for (int i = 0; i < AllowedAccessLevels.Count; i++)
                {
                    if (AllowedAccessLevels[i].AccessType == accessType)
                    {
                        return i;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The index refers into AllowedAccessLevels, so it must match the list the view was built
        /// from. Choosing the notset entry, which is always last, asks to remove the link. Any
        /// other choice calls the server only when it differs from the current effective access.
        /// </summary>
        public void HandlePermissionChange(int indexSelected)
        {
            BoxSharedLinkAccessType accessType = AllowedAccessLevels[indexSelected].AccessType;

            if (accessType == BoxSharedLinkAccessType.notset)
            {
                RemoveSharedLink();
            }
            else
            {
                // SharedLink must be non-null here. Comparing against EffectiveAccess avoids a
                // server request when the user re-selects the level already in force.
                if (accessType != SharedLink.EffectiveAccess)
                {
                    ChangeAccessType(accessType);
                }
            }
        }

        /// <summary>
        /// Setting a file rebuilds AllowedAccessLevels in the fixed order open, company,
        /// collaborators, notset, whatever order the server returned them in. A null file clears
        /// the list.
        /// </summary>
        private BoxFile _boxFile
        {
            get
            {
                return _boxFileObject;
            }
            set
            {
                _boxFileObject = value;
                if (_boxFileObject == null)
                {
                    AllowedAccessLevels = null;
                }
                else
                {
                    AllowedAccessLevels = new List<IAccessTypeWithLabel>();
                    if (_boxFileObject.AllowedAccessLevels.Contains(BoxSharedLinkAccessType.open))
                    {
                        AllowedAccessLevels.Add(_boxAccessTypes[BoxSharedLinkAccessType.open]);
                    }
                    if (_boxFileObject.AllowedAccessLevels.Contains(BoxSharedLinkAccessType.company))
                    {
                        AllowedAccessLevels.Add(_boxAccessTypes[BoxSharedLinkAccessType.company]);
                    }
                    if (_boxFileObject.AllowedAccessLevels.Contains(BoxSharedLinkAccessType.collaborators))
                    {
                        AllowedAccessLevels.Add(_boxAccessTypes[BoxSharedLinkAccessType.collaborators]);
                    }
                    // Added unconditionally, so a loaded file always offers the remove-link option
                    // as its last entry.
                    AllowedAccessLevels.Add(_boxAccessTypes[BoxSharedLinkAccessType.notset]);
                }
            }
        }

        public ShareViewManager(IBoxClientService clientService, IMessageService messageService)
        {
            this.clientService = clientService;
            this.dialog = messageService;
            // Clearing the cached file on either login change keeps one account's link from being
            // shown to the next. The login manager is resolved from the service locator once, when
            // these handlers are attached.
            LoginViewManager.UserLoggedOut += (s, e) => _boxFile = null;
            LoginViewManager.UserLoggedIn += (s, e) => _boxFile = null;

            var access = new AccessTypeWithLabel()
            {
                AccessType = BoxSharedLinkAccessType.open,
                AccessLabel = CommonFunctions.GetString("OpenAccessLabel")
            };
            _boxAccessTypes.Add(BoxSharedLinkAccessType.open, access);

            access = new AccessTypeWithLabel()
            {
                AccessType = BoxSharedLinkAccessType.company,
                AccessLabel = CommonFunctions.GetString("CompanyAccessLabel")
            };
            _boxAccessTypes.Add(BoxSharedLinkAccessType.company, access);

            access = new AccessTypeWithLabel()
            {
                AccessType = BoxSharedLinkAccessType.collaborators,
                AccessLabel = CommonFunctions.GetString("CollaboratorsAccessLabel")
            };
            _boxAccessTypes.Add(BoxSharedLinkAccessType.collaborators, access);

            access = new AccessTypeWithLabel()
            {
                AccessType = BoxSharedLinkAccessType.notset,
                AccessLabel = CommonFunctions.GetString("RemoveLinkLabel")
            };
            _boxAccessTypes.Add(BoxSharedLinkAccessType.notset, access);
        }

        public void FetchSharedLink()
        {
            // The cache is cleared synchronously, so SharedLink reads null until the worker
            // finishes. If no document is open, nothing else happens and no event is raised.
            _boxFile = null;
            if (CommonFunctions.IsADocumentOpen())
            {
                BoxFile activeBoxFile = FileViewManager.CurrentActiveBoxFile();

                if (activeBoxFile != null)
                {
                    GettingSharedInfo = true;

                    // Queue a user item to fetch shared link
                    ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
                    {
                        try
                        {
                            // A file is kept only if it has a shared link. A file without one is
                            // cached as null, which also sets AllowedAccessLevels to null.
                            BoxFile updatedBoxFile = clientService.GetFileInformation(activeBoxFile.Id).ResponseObject;
                            _boxFile = (updatedBoxFile != null && updatedBoxFile.SharedLink != null) ? updatedBoxFile : null;
                        }
                        catch (BoxException ex)
                        {
                            Logging.LogException(ex, Logging.GetModuleAndMethodName());
                            // A 401 logs the user out. A status code of 0 means no HTTP response
                            // arrived, so it is reported as a connection problem.
                            if (ex.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                Logging.Log("User is not authorized. Logout.", Logging.LogLevel.Warning);
                                LoginViewManager.Logout();
                            }
                            else if (ex.StatusCode == 0)
                            {
                                Logging.Log("Connection problem", Logging.LogLevel.Warning);
                                dialog.ShowDialog(MessageBoxButtons.OK, "ErrorConnection");
                            }
                            else
                            {
                                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                                dialog.ShowDialog(MessageBoxButtons.OK, "SharingLinkError");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions that are not BoxException are only logged, and no dialog
                            // is shown for them.
                            Logging.LogException(ex, Logging.GetModuleAndMethodName());
                        }
                        finally
                        {
                            // Fires on success and on every failure, so the view always leaves its
                            // loading state. GettingSharedInfo is cleared before the event, so
                            // handlers see it as false.
                            GettingSharedInfo = false;
                            CommonFunctions.FireEvent(this, SharedLinkModified);
                        }
                    }));
                }
                else
                {
                    // Without an active Box file the flag is reset but SharedLinkModified is not
                    // raised.
                    GettingSharedInfo = false;
                }
            }
        }

        /// <summary>
        /// With no Box file behind the document, this opens the save picker instead and creates no
        /// link. When a link already exists, the call does nothing.
        /// </summary>
        public void GenerateSharedLink()
        {
            BoxFile activeBoxFile = FileViewManager.CurrentActiveBoxFile();
            if (activeBoxFile == null)
            {
                FilePickerViewManager.ShowSaveFilePicker();
            }
            else
            {
                // Do nothing if there is a link already
                if (SharedLink == null)
                {
                    // Generate a new shared link with the default access
                    GetSharedLink(activeBoxFile, BoxSharedLinkAccessType.@default);
                }
            }
        }

        /// <summary>
        /// Inspects the exception and one level of InnerException for a BoxException. Status codes
        /// are checked in this order: 401 logs out, 403 shows a remove- or create-specific message,
        /// 400 shows the expiry message only when an expiry was requested, and 0 means a connection
        /// problem. Anything else gets the generic message. For example, a 400 without an expiry
        /// falls through to ErrorCannotGenerateSharedLink. Errors that are not from Box are only
        /// logged.
        /// </summary>
        private void HandleError(Exception exception, bool fromRemoveLink, DateTime? expiry = null)
        {
            var bex = exception as BoxException ?? exception.InnerException as BoxException;

            if (bex != null)
            {
                Logging.LogException(bex, Logging.GetModuleAndMethodName());

                if (bex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    LoginViewManager.Logout();
                    return;
                }
                else if (bex.StatusCode == HttpStatusCode.Forbidden)
                {
                    Logging.LogError("User do not have necessary permission for current action.");
                    dialog.ShowDialog(MessageBoxButtons.OK, fromRemoveLink ? "RemoveSharedLinkForbidden" : "SharedLinkForbidden");
                    return;
                }
                else if (bex.StatusCode == HttpStatusCode.BadRequest && expiry.HasValue)
                {
                    Logging.LogError("Bad request");
                    dialog.ShowDialog(MessageBoxButtons.OK, "SharedLinkExpiryError");
                    return;
                }
                else if (bex.StatusCode == 0)
                {
                    Logging.LogError("Connection problem");
                    dialog.ShowDialog(MessageBoxButtons.OK, "ErrorConnection");
                    return;
                }
                Logging.LogError("Unknown error");
                dialog.ShowDialog(MessageBoxButtons.OK, fromRemoveLink ? "ErrorRemovingSharedLink" : "ErrorCannotGenerateSharedLink");
            }
            else
            {
                Logging.LogException(exception, Logging.GetModuleAndMethodName());
            }
        }


        /// <summary>
        /// Asks for confirmation first. SharedLinkModified is raised even when the user keeps the
        /// link, so listeners re-read the unchanged SharedLink.
        /// </summary>
        public void RemoveSharedLink()
        {
            if (dialog.ShowDialog(MessageBoxButtons.YesNo, "ShareLinkRemovalWarning") == DialogResult.Yes)
            {
                Logging.LogDebug("User decided to remove link");
                BoxFile activeBoxFile = FileViewManager.CurrentActiveBoxFile();
                if (activeBoxFile != null)
                {
                    try
                    {
                        // Passing a null request with the flag set to false is how removal is
                        // requested from the client service. The returned file replaces the cache.
                        IBoxResponse<BoxFile> response = clientService.CreateSharedLink(activeBoxFile.Id, null, false, Constants.ShareFields);
                        Logging.LogDebug("Shared link successfully removed.");
                        _boxFile = response.ResponseObject;
                        CommonFunctions.FireEvent(this, SharedLinkModified);
                    }
                    catch (Exception ex)
                    {
                        HandleError(ex, true);
                    }
                }
            }
            else
            {
                Logging.LogDebug("User decided to keep link");
                CommonFunctions.FireEvent(this, SharedLinkModified);
            }
        }

        public void ChangeAccessType(BoxSharedLinkAccessType accessType)
        {
            BoxFile activeBoxFile = FileViewManager.CurrentActiveBoxFile();
            if (activeBoxFile != null)
            {
                GetSharedLink(activeBoxFile, accessType);
            }
        }

        /// <summary>
        /// Links scoped to collaborators are skipped, since GetSharedLink would discard the
        /// permission for them anyway. The existing access is reused, and SharedLink.Access.Value
        /// throws if Access is null.
        /// </summary>
        public void ChangePermission(BoxPermission permission)
        {
            BoxFile activeBoxFile = FileViewManager.CurrentActiveBoxFile();
            if (activeBoxFile != null && SharedLink != null)
            {
                if (SharedLink.Access != BoxSharedLinkAccessType.collaborators)
                {
                    // preserving old access and updating only permission object
                    GetSharedLink(activeBoxFile, SharedLink.Access.Value, null, permission);
                }
            }
        }

        public void ShowDatePicker()
        {
            // The picker receives this manager and the current expiry. After OK, the chosen date
            // is read from NewExpiryDate.
            BoxDatePicker boxPicker = new BoxDatePicker(this, SharedLink.UnsharedAt);
            DialogResult result = boxPicker.ShowDialog();
            BoxFile boxFile = FileViewManager.CurrentActiveBoxFile();
            if (result == DialogResult.OK)
            {
                // Only dates strictly after today are sent. Picking today closes the picker
                // without any request, while picking tomorrow sends the date at midnight with the
                // current access and permissions.
                if (NewExpiryDate.Date > DateTime.Today.Date)
                {
                    GetSharedLink(boxFile, SharedLink.Access.Value, NewExpiryDate.Date, SharedLink.Permissions);
                }
            }
        }

        /// <summary>
        /// Manage shared link creation.
        /// </summary>
        /// <param name="boxFile">The box file object representing the file on Box.</param>
        /// <param name="accessType">The type of access preexisting link should be provided with.</param>
        public void GetSharedLink(BoxFile boxFile, BoxSharedLinkAccessType accessType, DateTime? expiry = null, BoxPermission permission = null, bool removeUnshareAt = false)
        {
            // Exceptions, including one from a null boxFile, are passed to HandleError together
            // with expiry, so a 400 on an expiry change gets its own message.
            try
            {
                // Do not allow permissions creation when type is 'collaborators'
                if (accessType == BoxSharedLinkAccessType.collaborators)
                {
                    permission = null;
                }
                // Access is sent as the enum member's name, so BoxSharedLinkAccessType.@default is
                // sent as "default".
                BoxSharedLinkRequest item = new BoxSharedLinkRequest()
                {
                    Access = accessType.ToString(),
                    UnsharedAt = expiry,
                    Permissions = permission
                };
                // The removeUnshareAt flag is passed through to the client service alongside the
                // request. Only RemoveUnShareAt sets it to true.
                IBoxResponse<BoxFile> response = clientService.CreateSharedLink(boxFile.Id, item, removeUnshareAt, Constants.ShareFields);

                Logging.LogInfo("Shared link successfully generated.");
                _boxFile = response.ResponseObject;
                CommonFunctions.FireEvent(this, SharedLinkModified);
            }
            catch (Exception ex)
            {
                HandleError(ex, false, expiry);
            }
        }

        public void RemoveUnShareAt()
        {
            BoxFile boxFile = FileViewManager.CurrentActiveBoxFile();
            // Keeps the current access and permissions, passes no expiry, and sets the remove
            // flag. SharedLink must be non-null.
            GetSharedLink(boxFile, SharedLink.Access.Value, null, SharedLink.Permissions, true);
        }

        public void ShowShareForm()
        {
            string actionName = "FileShareFromBoxButtonClicked";

            string errorDetails = string.Empty;
            bool failure = false;
            var sw = new Stopwatch();
            double elapsed = 0;

            // The action is reported as a success before the modal form opens. If building or
            // showing the form throws, it is reported again as a failure and the exception is
            // rethrown.
            try
            {
                var form = new ShareForm();
                elapsed = sw.ElapsedMilliseconds;
                OnUserAction(new UserActionEventArgs(actionName, failure, errorDetails, elapsed));
                form.ShowDialog();
            }
            catch (Exception ex)
            {
                failure = true;
                errorDetails = ex.ToString();
                OnUserAction(new UserActionEventArgs(actionName, failure, errorDetails, elapsed));
                throw;
            }
        }

        /// <summary>
        /// Builds a mailto URI from localized templates. It throws if there is no active Box file,
        /// and LinkAccessString throws when SharedLink is null or its access is not one of the
        /// three linkable types. With startDefaultClientMailProcess false, the URI is built but no
        /// mail client is launched.
        /// </summary>
        public void EmailShareLink(bool startDefaultClientMailProcess = true)
        {
            try
            {
                string fileName = FileViewManager.CurrentActiveBoxFile().Name;
                // The link falls back to an empty string when there is none, so the template still
                // formats.
                string link = (SharedLink != null && !String.IsNullOrEmpty(SharedLink.Url)) ? SharedLink.Url : string.Empty;

                string footer = CommonFunctions.DoNotAddFooter()
                    ? string.Empty
                    : string.Format(CommonFunctions.GetString("Footer"), CommonFunctions.GetString("ApplicationName"));
                // The footer link is dropped both when footers are disabled and for enterprise
                // users, while the footer text depends only on the footer setting.
                string footerLink = CommonFunctions.DoNotAddFooter() || LoginViewManager.IsEnterpriseUser()
                    ? string.Empty
                    : "http://content.example/office-addin";
                // The EmailLinkEmailBody template receives, in order, the link, the file name, the
                // access description, the footer and the footer link.
                var emailBody = string.Format(CommonFunctions.GetString("EmailLinkEmailBody"), link, fileName, LinkAccessString(),
                    footer,
                    footerLink);
                var emailSubject = string.Format(CommonFunctions.GetString("FileHasBeenSharedWithYou"), fileName);
                // Subject and body are percent-encoded before being inserted into the mailto URI.
                var mailTo = $"mailto:?subject={Uri.EscapeDataString(emailSubject)}&body={Uri.EscapeDataString(emailBody)}";

                if(startDefaultClientMailProcess)
                    Process.Start(mailTo);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The telemetry event is raised in finally, so both a successful copy and a failed one are
        /// reported, with the elapsed time in milliseconds. A failure is reported and then
        /// rethrown.
        /// </summary>
        public void CopyLink()
        {
            var sw = new Stopwatch();
            sw.Start();
            var success = true;
            var errorDetails = string.Empty;

            try
            {
                Clipboard.SetText(SharedLink.Url);
            }
            catch (Exception ex)
            {
                success = false;
                errorDetails = ex.ToString();
                throw;
            }
            finally
            {
                OnUserAction(new UserActionEventArgs("CopySharedLinkButtonClicked", !success, errorDetails, sw.Elapsed.TotalMilliseconds));
            }
        }

        public void OpenSharedLink()
        {
            Process.Start(SharedLink.Url);
        }

        /// <summary>
        /// Callers pass a success flag, while UserActionEventArgs takes a failure flag, hence the
        /// negation.
        /// </summary>
        public void ReportUserAction(string actionName, bool success, string errorDetails, double time)
        {
            OnUserAction(new UserActionEventArgs(actionName, !success, errorDetails, time));
        }

        /// <summary>
        /// Only open, collaborators and company have descriptions. Any other effective access, such
        /// as notset, throws.
        /// </summary>
        private string LinkAccessString()
        {
            switch (SharedLink.EffectiveAccess)
            {
                case BoxSharedLinkAccessType.open:
                    return CommonFunctions.GetString("LinkAccessAnyone");
                case BoxSharedLinkAccessType.collaborators:
                    return CommonFunctions.GetString("LinkAccessCollaborators");
                case BoxSharedLinkAccessType.company:
                    return CommonFunctions.GetString("LinkAccessCompany");
            }
            throw new Exception("SharedLink.EffectiveAccess did not match allowed values");
        }

        private void OnUserAction(UserActionEventArgs e)
        {
            // When nothing is subscribed to UserAction, the event arguments are simply dropped.
            if (UserAction != null)
            {
                UserAction(this, e);
            }
        }

        /// <summary>
        /// Resolved from the service locator on every access rather than stored.
        /// </summary>
        private static ILoginViewManager LoginViewManager
        {
            get { return ServiceLocator.Instance.GetService<ILoginViewManager>(); }
        }

        private static IFilePickerViewManager FilePickerViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFilePickerViewManager>(); }
        }

        private static IFileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFileViewManager>(); }
        }
    }

    /// <summary>
    /// Holds the expiry date that ShowDatePicker reads after the date picker closes with OK.
    /// </summary>
    public class ShareViewManagerBase
    {
        public DateTime NewExpiryDate { get; set; }
    }
}
