/*
 * Supplies the Outlook ribbon for the add-in: it hands Office the ribbon XML for each window type,
 * answers Office's callbacks for labels, tooltips, images and enabled or visible state, and
 * handles the button clicks. Each click handler first checks authentication, prompts a login if
 * needed, checks again, and only then works on the current mail item or selection through a
 * compose manager or a fresh ReadEmailViewManager built from the injected container. Results are
 * reported through the UserAction event, either raised here with elapsed milliseconds or forwarded
 * from the view manager. The ribbon handle stays null until Office calls Ribbon_Load, so refreshes
 * via EnableRibbon do nothing before that.
 */
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using Box.OutLook_AddIn.Managers;
using Box.OutLook_AddIn.Util;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using SimpleInjector;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Box.OutLook_AddIn.Ribbon
{
    /// <summary>
    /// COM visibility lets Office find this IRibbonExtensibility implementation and call its
    /// callbacks by name through COM.
    /// </summary>
    [ComVisible(true)]
    public class BoxRibbon : IRibbonExtensibility
    {
        #region Private members

        /// <summary>
        /// Set only by Ribbon_Load; invalidating it makes Office call the label, tooltip, image,
        /// enabled and visible callbacks again.
        /// </summary>
        private IRibbonUI ribbon;
        /// <summary>
        /// Used only to resolve IDataStoreService and IBoxClientService each time a
        /// ReadEmailViewManager is created.
        /// </summary>
        private readonly Container container;
        #endregion

        #region Public members

        /// <summary>
        /// Raised with an action name, a failure flag, a message and elapsed milliseconds; it also
        /// carries events forwarded from each ReadEmailViewManager.
        /// </summary>
        public EventHandler<UserActionEventArgs> UserAction;

        #endregion

        #region Constructor

        public BoxRibbon(Container container)
        {
            this.container = container;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The lambdas read the ribbon field when the event fires, not when subscribing, so this
        /// may run before Ribbon_Load. Calling it twice adds a second pair of handlers.
        /// </summary>
        public void ConfigureManagers()
        {
            LoginViewManager.UserLoggedOut += (s, e) => { CommonFunctions.InvalidateRibbon(ribbon); };
            LoginViewManager.UserLoggedIn += (s, e) => { CommonFunctions.InvalidateRibbon(ribbon); };
        }

        /// <summary>
        /// Stores the handle Office passes in so later login, logout and EnableRibbon calls can
        /// invalidate it.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        public string GetCustomUI(string ribbonID)
        {
            // Compose windows, read windows and the main explorer each get their own XML resource;
            // any other ribbon ID returns null, which adds no Box controls to that window.
            switch (ribbonID)
            {
                case "Microsoft.Outlook.Mail.Compose":
                    return Properties.Resources.BoxRibbon_Compose;
                case "Microsoft.Outlook.Mail.Read":
                    return Properties.Resources.BoxRibbon_Read;

                case "Microsoft.Outlook.Explorer":
                    return Properties.Resources.BoxRibbon_Preview;

                default:
                    return null;
            }
        }
        #endregion

        #region Ribbon Callback

        public void AddFromBox(IRibbonControl control)
        {
            // Timing starts at the click, so the elapsed value reported below includes time spent
            // in the login prompt.
            var sw = Stopwatch.StartNew();
            Logging.LogDebug("User clicked on Add from Box");
            if (!LoginViewManager.UserIsAuthenticated())
            {
                LoginViewManager.Login();
            }
            // Checked again because the login prompt may be cancelled or fail; in that case the
            // else branch reports "User not authenticated".
            if (LoginViewManager.UserIsAuthenticated())
            {
                Logging.LogDebug("Process Add from Box");

                // The as cast gives null for an inspector item that is not a MailItem; then no
                // picker is shown, yet the event below is still raised without an error.
                var currentOutlookItem = Globals.ThisAddIn.Application.ActiveInspector().CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
                if (currentOutlookItem != null)
                {
                    var composeManager = Globals.ThisAddIn.GetComposeManager(currentOutlookItem);

                    // A null result means nothing was picked, so nothing is attached.
                    var result = FilePickerViewManager.ShowAddFromBoxPicker();
                    if (result != null)
                    {
                        composeManager.AttachBoxResource(result);
                    }
                    // Drops this wrapper's reference to the Outlook item so Outlook is not kept
                    // holding it after the click ends.
                    Marshal.ReleaseComObject(currentOutlookItem);
                    currentOutlookItem = null;
                }
                OnUserAction(new UserActionEventArgs("AttachFromBoxRibbonButton", false, string.Empty, sw.ElapsedMilliseconds));
            }
            else
            {
                OnUserAction(new UserActionEventArgs("AttachFromBoxRibbonButton", true, "User not authenticated", sw.ElapsedMilliseconds));
            }
        }

        public void UploadAndAttach(IRibbonControl control)
        {
            var sw = Stopwatch.StartNew();
            Logging.LogDebug("User clicked Upload and Attach");

            if (!LoginViewManager.UserIsAuthenticated())
            {
                LoginViewManager.Login();
            }
            if (LoginViewManager.UserIsAuthenticated())
            {
                Logging.LogDebug("Process Upload and Attach");

                var currentOutlookItem = Globals.ThisAddIn.Application.ActiveInspector()
                    .CurrentItem as MailItem;
                // The finally block releases the COM item on every path, including the early
                // return on cancel and any exception from the upload.
                try
                {
                    if (currentOutlookItem != null)
                    {
                        var fileDialog = new OpenFileDialog();

                        var result = fileDialog.ShowDialog();

                        // Any result other than OK, such as Cancel, is reported as a failed action
                        // with the cancel message.
                        if (result != DialogResult.OK)
                        {
                            const string error = "User cancelled the file pickup dialog";
                            Logging.LogInfo(error);
                            OnUserAction(new UserActionEventArgs("UploadAndAttachRibbonButton", true, error, sw.ElapsedMilliseconds));
                            return;
                        }
                        var filePath = fileDialog.FileName;

                        // The compose manager for this item does the upload and the attaching;
                        // success is reported only after it returns.
                        Globals.ThisAddIn.GetComposeManager(currentOutlookItem).UploadFileAndAttach(filePath);
                        OnUserAction(new UserActionEventArgs("UploadAndAttachRibbonButton", false, string.Empty, sw.ElapsedMilliseconds));
                    }
                    else
                    {
                        const string error = "Compose item is null";
                        Logging.LogError(error);

                        OnUserAction(new UserActionEventArgs("UploadAndAttachRibbonButton", true, error, sw.ElapsedMilliseconds));
                    }
                }
                finally
                {
                    if (currentOutlookItem != null)
                    {
                        Marshal.ReleaseComObject(currentOutlookItem);
                        currentOutlookItem = null;
                    }
                }
            }
            else
            {
                OnUserAction(new UserActionEventArgs("UploadAndAttachRibbonButton", true, "User not authenticated", sw.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Launch save attachments dialog and save attachments to box.
        /// </summary>
        /// <param name="control"></param>
        public void SaveAttachmentsToBoxInspectorClick(IRibbonControl control)
        {
            // No timing or UserAction is raised here; results come only from the view manager's
            // own events, forwarded by UserActionHandler.
            Logging.LogDebug("User clicked on Save to box from Inspector");
            if (!LoginViewManager.UserIsAuthenticated())
            {
                LoginViewManager.Login();
            }
            if (LoginViewManager.UserIsAuthenticated())
            {
                Logging.LogDebug("Process Save to box from Inspector");

                //Open save attachment dialog
                var readEmailViewManager = new ReadEmailViewManager(container.GetInstance<IDataStoreService>(),
                                                                    container.GetInstance<IBoxClientService>());
                // Subscribed before starting the upload so events raised during it are forwarded;
                // a new manager, and so a new subscription, is made on each click.
                readEmailViewManager.UserAction += UserActionHandler;
                readEmailViewManager.UploadAttachmentsFromInspector();
            }
        }

        /// <summary>
        /// Launch save attachments dialog and save attachments to box.
        /// </summary>
        /// <param name="control"></param>
        public void SaveAttachmentsToBoxExplorerClick(IRibbonControl control)
        {
            var sw = Stopwatch.StartNew();

            Logging.LogDebug("User clicked on Save to box from Explorer");
            if (!LoginViewManager.UserIsAuthenticated())
            {
                LoginViewManager.Login();
            }
            if (LoginViewManager.UserIsAuthenticated())
            {
                try
                {
                    Logging.LogDebug("Process Save to box form Explorer");
                    // More than 50 selected items shows an error and returns without raising
                    // UserAction; exactly 50 is allowed.
                    if (Globals.ThisAddIn.Application.ActiveExplorer().Selection.Count > 50)
                    {
                        MessageService.ShowDialog(MessageBoxButtons.OK, "ErrorUploadTooManyItemsSelected");
                        return;
                    }

                    // Counts valid attachments over the whole selection, for example three mails
                    // with 2, 0 and 1 valid attachments give 3, which is passed to the upload
                    // dialog.
                    var attachmentsCount = Globals.ThisAddIn.Application.ActiveExplorer().Selection.Cast<object>()
                        .Sum(t => (t as MailItem).ValidAttachmentsCount());

                    if (attachmentsCount > 0)
                    {
                        //Open save attachment dialog
                        var readEmailViewManager = new ReadEmailViewManager(container.GetInstance<IDataStoreService>(),
                                                                            container.GetInstance<IBoxClientService>());
                        readEmailViewManager.UserAction += UserActionHandler;
                        readEmailViewManager.UploadAttachmentsFromExplorer(attachmentsCount);
                    }
                    else
                    {
                        MessageService.ShowDialogWithTitle(MessageBoxButtons.OK, "ErrorUploadNoAttachmentsFoundTitle", "ErrorUploadNoAttachmentsFound");
                    }

                    // Raised as a success both after the upload dialog and after the
                    // no-attachments message.
                    OnUserAction(new UserActionEventArgs("SaveAttachmentsToBoxRibbonButton", false, string.Empty, sw.ElapsedMilliseconds));
                }
                catch (COMException ex)
                {
                    // Only COMExceptions from reading the selection or starting the upload are
                    // caught here; they show the no-mails message and report the exception text as
                    // a failure. Other exceptions propagate to the caller.
                    MessageService.ShowDialog(MessageBoxButtons.OK, "ErrorUploadNoMailsFound");
                    OnUserAction(new UserActionEventArgs("SaveAttachmentsToBoxRibbonButton", true, ex.ToString(), sw.ElapsedMilliseconds));
                }
            }
        }

        public void SaveToBoxContextMenuClick(IRibbonControl control)
        {
            Logging.LogDebug("User clicked on Save to box context menu");
            if (!LoginViewManager.UserIsAuthenticated())
            {
                LoginViewManager.Login();
            }
            if (LoginViewManager.UserIsAuthenticated())
            {
                Logging.LogDebug("Process Save to Box form context menu");

                //Open save attachment dialog
                var readEmailViewManager = new ReadEmailViewManager(container.GetInstance<IDataStoreService>(),
                                                                    container.GetInstance<IBoxClientService>());
                readEmailViewManager.UserAction += UserActionHandler;

                // The context menu's context is tested as Explorer, then Inspector; anything else
                // is cast to AttachmentSelection, and that cast throws if the context is some
                // other type.
                if (control.Context is Explorer)
                {
                    Explorer explorer = (Explorer)control.Context;
                    // OfType keeps only Attachment objects from the selection before the upload
                    // dialog opens.
                    readEmailViewManager.OpenUploadDialogAndUploadAttachments(explorer.AttachmentSelection.OfType<Attachment>());
                }
                else if (control.Context is Inspector)
                {
                    Inspector inspector = (Inspector)control.Context;
                    readEmailViewManager.OpenUploadDialogAndUploadAttachments(inspector.AttachmentSelection.OfType<Attachment>());
                }
                else
                {
                    AttachmentSelection attachmentSelection = (AttachmentSelection)control.Context;
                    readEmailViewManager.OpenUploadDialogAndUploadAttachments(attachmentSelection.OfType<Attachment>());
                }
            }
        }

        /// <summary>
        /// Determines if the ribbon is active.
        /// This method is called before showing any menu
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public bool IsRibbonEnabled(IRibbonControl control)
        {
            // Returns false while the add-in is still initializing; the tooltip callbacks use the
            // same check to show loading text instead.
            return !Globals.ThisAddIn.Initializing;
        }

        /// <summary>
        /// Determines whether the Sign In button is visible.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <returns><c>true</c> if it is visible; otherwise, <c>false</c>.</returns>
        public bool SignInButtonVisible(IRibbonControl control)
        {
            // Office caches this value, so the button shows or hides only after the ribbon is
            // invalidated, as the login and logout handlers do.
            return !LoginViewManager.UserIsAuthenticated();
        }

        /// <summary>
        /// Determines whether the user is logged in.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <returns><c>true</c> if the user is logged in; otherwise, <c>false</c>.</returns>
        public bool UserIsLoggedIn(IRibbonControl control)
        {
            // Bound to controls that should appear only after sign-in, the inverse of
            // SignInButtonVisible.
            return LoginViewManager.UserIsAuthenticated();
        }

        /// <summary>
        /// Launch the settings dialog.
        /// </summary>
        /// <param name="control"></param>
        public void SettingsClick(IRibbonControl control)
        {
            Logging.LogDebug("User clicked on Settings");
            if (!LoginViewManager.UserIsAuthenticated())
            {
                LoginViewManager.Login();
            }
            if (LoginViewManager.UserIsAuthenticated())
            {
                Logging.LogDebug("Show Settings");
                SettingsViewManager.ShowSettingsDialog();
            }
        }

        /// <summary>
        /// Visibility follows whether OutlookUtils reports attachments on the current message,
        /// re-evaluated when the ribbon is invalidated.
        /// </summary>
        public bool AttachmentUploadVisible(IRibbonControl control)
        {
            return OutlookUtils.CurrentMessageHasAttachments();
        }

        /// <summary>
        /// No authentication check is made first; the ribbon refresh after a successful login comes
        /// from the UserLoggedIn handler, if ConfigureManagers was called.
        /// </summary>
        public void SignInClick(IRibbonControl control)
        {
            Logging.LogDebug("User clicked on Sign-in");
            LoginViewManager.Login();
        }

        /// <summary>
        /// Invalidates every control so IsRibbonEnabled and the tooltips are re-evaluated; before
        /// Ribbon_Load the null check makes this do nothing.
        /// </summary>
        public void EnableRibbon()
        {
            ribbon?.Invalidate();
        }

        // Tool Tip
        public string SaveSelectedAttachmentsTooltip(IRibbonControl control) => IsRibbonEnabled(control) ? CommonFunctions.GetString("SaveSelectedAttachmentsTooltip") : ToolTipLoading();

        /// <summary>
        /// Each tooltip gives its localized text while the ribbon is enabled, and the shared
        /// loading text from ToolTipLoading while the add-in initializes.
        /// </summary>
        public string SaveAllAttachmentsExplorerTooltip(IRibbonControl control) => IsRibbonEnabled(control) ? CommonFunctions.GetString("SaveAllAttachmentsExplorerTooltip") : ToolTipLoading();

        public string SaveAllAttachmentsInspectorTooltip(IRibbonControl control) => IsRibbonEnabled(control) ? CommonFunctions.GetString("SaveAllAttachmentsInspectorTooltip") : ToolTipLoading();

        public string AttachFromBoxTooltip(IRibbonControl control) => IsRibbonEnabled(control) ? CommonFunctions.GetString("AttachFromBoxTooltip") : ToolTipLoading();

        public string UploadAndAttachTooltip(IRibbonControl control) => IsRibbonEnabled(control) ? CommonFunctions.GetString("UploadAndAttachTooltip") : ToolTipLoading();

        public string SettingsTooltip(IRibbonControl control) => IsRibbonEnabled(control) ? CommonFunctions.GetString("SettingsTooltip") : ToolTipLoading();

        //Label
        public string BoxGroupLabel(IRibbonControl control) => CommonFunctions.GetString("Box");

        /// <summary>
        /// Labels are localized resource strings looked up by key through
        /// CommonFunctions.GetString.
        /// </summary>
        public string SettingsLabel(IRibbonControl control) => CommonFunctions.GetString("RibbonSettings");

        public string SignInLabel(IRibbonControl control) => CommonFunctions.GetString("RibbonSignIn");

        public string SaveAttachmentsLabel(IRibbonControl control) => CommonFunctions.GetString("RibbonSaveToBox");
        /// <summary>
        /// The context-menu label reuses the file picker's title string rather than a key of its
        /// own.
        /// </summary>
        public string SaveToBoxContextMenuLabel(IRibbonControl control) => CommonFunctions.GetString("SaveFilePickerTitle");

        public string SaveLabel(IRibbonControl control) => CommonFunctions.GetString("Save");

        public string SaveAllAttachmentsLabel(IRibbonControl control) => CommonFunctions.GetString("SaveAllAttachments");

        public string SaveAllAttachmentsToBoxLabel(IRibbonControl control) => CommonFunctions.GetString("SaveAllAttachmentsToBox");

        public string AddFromBoxLabel(IRibbonControl control) => CommonFunctions.GetString("RibbonAddFromBox");

        public string UploadAndAttachLabel(IRibbonControl control) => CommonFunctions.GetString("UploadAndAttach");

        //Image
        public Bitmap SettingsImage(IRibbonControl control) => CommonFunctions.GetObject("outlook_settings") as Bitmap;

        /// <summary>
        /// Images come from named resources; the as cast yields null if the named resource is not a
        /// Bitmap.
        /// </summary>
        public Bitmap SignInImage(IRibbonControl control) => CommonFunctions.GetObject("icon_32") as Bitmap;

        public Bitmap SaveAttachmentsImage(IRibbonControl control) => CommonFunctions.GetObject("outlook_save") as Bitmap;

        public Bitmap InsertFromBoxImage(IRibbonControl control) => CommonFunctions.GetObject("outlook_attach") as Bitmap;

        /// <summary>
        /// Uses the same outlook_save image as the save-attachments buttons.
        /// </summary>
        public Bitmap UploadAndAttachImage(IRibbonControl control) => CommonFunctions.GetObject("outlook_save") as Bitmap;
        /// <summary>
        /// Shared by every tooltip callback for the loading state.
        /// </summary>
        private static string ToolTipLoading()
            => CommonFunctions.GetString("ToolTipLoadingOutlook");

        /// <summary>
        /// Returns the same icon_32 resource as the sign-in button.
        /// </summary>
        public Bitmap GetBoxIcon(IRibbonControl control) => CommonFunctions.GetObject("icon_32") as Bitmap;

        public Bitmap SaveToBoxContextMenuIcon(IRibbonControl control) => CommonFunctions.GetObject("outlook_save") as Bitmap;

        #endregion

        #region Private Methods

        /// <summary>
        /// Re-raises a view manager's event with this ribbon as the sender, so subscribers only
        /// need to listen to UserAction here.
        /// </summary>
        private void UserActionHandler(object sender, UserActionEventArgs e)
        {
            OnUserAction(e);
        }
        private void OnUserAction(UserActionEventArgs e)
        {
            // The null-conditional call means nothing happens when no one has subscribed.
            UserAction?.Invoke(this, e);
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// These services are resolved from the ServiceLocator on every access, not from the
        /// injected container; whether the same instance returns each time depends on how it is
        /// registered.
        /// </summary>
        private SettingsViewManager SettingsViewManager => ServiceLocator.Instance.GetService<SettingsViewManager>();

        private IFilePickerViewManager FilePickerViewManager => ServiceLocator.Instance.GetService<IFilePickerViewManager>();

        private ILoginViewManager LoginViewManager => ServiceLocator.Instance.GetService<ILoginViewManager>();

        private IMessageService MessageService => ServiceLocator.Instance.GetService<IMessageService>();
        #endregion
    }
}
