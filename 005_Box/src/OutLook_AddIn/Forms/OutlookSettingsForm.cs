/*
 * Shows the add-in's settings dialog: account details, the choice of whether to use Box when
 * attaching a local file, help links and the version. The constructor sets localized texts, wires
 * the button handlers, subscribes to the settings manager's user-fetch event and then loads stored
 * settings from the data store. As a result, the account area first shows placeholders, then any
 * stored user, then the fetched user when the event arrives. Saving writes the radio choice and
 * the folder id read at load back into the same settings object, then persists it for the user id
 * read at load. Closing the form unsubscribes from the fetch event.
 */
using Box.Backstage;
using Box.Backstage.Forms;
using Box.Backstage.Managers;
using Box.Backstage.Models;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using System;
using System.Reflection;
using System.Windows.Forms;
using Box.OutLook_AddIn.Properties;
using Box.OutLook_AddIn;
using System.Drawing;

namespace Box.OutLook_AddIn.Forms
{
    public partial class OutlookSettingsForm : Form
    {
        #region Private members

        /// <summary>
        /// Source of the stored settings and the current user id; it is read in LoadSettings and
        /// written through in saveButton_Click.
        /// </summary>
        private readonly IDataStoreService dataStoreService;
        /// <summary>
        /// User id captured at load and passed when saving, so the save targets the account whose
        /// settings were loaded.
        /// </summary>
        private string _userId;
        /// <summary>
        /// Custom folder location read from settings at load and written back on save; no control
        /// in this form edits it.
        /// </summary>
        private string _defaultFolderId;

        #endregion // Private members

        #region Delegate for Ui updates

        private delegate void UpdateUiDelegate();

        #endregion // Delegate for Ui updates

        #region Constructor

        /// <summary>
        /// The data store is assigned before LoadSettings runs, since that method reads from it.
        /// </summary>
        public OutlookSettingsForm(IDataStoreService dataStoreService)
        {
            this.dataStoreService = dataStoreService;
            InitializeComponent();

            // Runs before LoadSettings so the "Updating" placeholders are in place and can then be
            // replaced by any stored user.
            InitializeResources();

            this.cancelButton.Click += cancelButton_Click;
            this.saveButton.Click += saveButton_Click;
            this.signOut_button.Click += signOut_button_Click;
            
            // Subscribed before LoadSettings runs; the handler is removed again in
            // OutlookSettingsForm_FormClosing.
            SettingsViewManager.UserFetchComplete += SettingsViewManager_UserFetchComplete;

            LoadSettings();

            this.FormClosing += OutlookSettingsForm_FormClosing;

            // The LinkLabel controls are not set to IsAccessible=false initially because that makes their tab stops behave strangely, 
            // thereby disrupting the expected tabbing behavior.
            // To that end, allow those tabstops to be visible in Narrator so that keyboard-only or screenreader-only users can read links.
            this.contactSupportLink.Click += contactSupportLink_Click;
            // Enter and Space open the same page as a click, so keyboard users can follow the
            // link.
            this.contactSupportLink.PreviewKeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space)
                {
                    CommonUtils.Browse(Constants.BOX_SUBMIT_A_REQUEST_URL);
                }
            };

            this.browseHelpLink.Click += browseHelpLink_Click;
            this.browseHelpLink.PreviewKeyDown += (sender, args) =>
            {
                if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space)
                {
                    CommonUtils.Browse(Constants.BOX_SUPPORT_URL);
                }
            };

        }

        static void browseHelpLink_Click(object sender, EventArgs e)
        {
            CommonUtils.Browse(Constants.BOX_SUPPORT_URL);
        }

        static void contactSupportLink_Click(object sender, EventArgs e)
        {
            CommonUtils.Browse(Constants.BOX_SUBMIT_A_REQUEST_URL);
        }

        /// <summary>
        /// Detaches from the manager's event so a later fetch does not try to update this closed
        /// form.
        /// </summary>
        void OutlookSettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SettingsViewManager.UserFetchComplete -= SettingsViewManager_UserFetchComplete;
        }

        /// <summary>
        /// The event may be raised off the UI thread, so Invoke runs UpdateUi on the form's thread
        /// and waits for it to finish. Nothing is done once the form is disposing.
        /// </summary>
        private void SettingsViewManager_UserFetchComplete(object sender, EventArgs e)
        {
            if (!this.Disposing)
            {
                if (this.InvokeRequired)
                {
                    UpdateUiDelegate d = new UpdateUiDelegate(UpdateUi);
                    this.Invoke(d);
                }
                else
                {
                    this.UpdateUi();
                }
            }
        }

        private void UpdateUi()
        {
            // Reads the user from the manager at the moment the event arrives, not from the event
            // arguments.
            this.UpdateUser(SettingsViewManager.User);
        }

        /// <summary>
        /// A null user leaves the labels and picture unchanged, for example still showing the
        /// "Updating" placeholder.
        /// </summary>
        private void UpdateUser(BoxUser user)
        {
            if (user != null)
            {
                loginLabel.Text = user.Login;

                // The help string reads loginLabel.Text at the moment it is queried, so it
                // reflects the login shown then.
                signOut_button.QueryAccessibilityHelp += (sender, e) =>
                {
                    e.HelpString = CommonFunctions.GetString("SignOut") + loginLabel.Text;
                };

                nameLabel.Text = user.Name;
                // The avatar loads in the background; the designer sets the account icon as both
                // the initial and the error image.
                this.userPictureBox.LoadAsync(user.AvatarUrl);
            }
        }

        /// <summary>
        /// Copies stored settings into the controls. Missing settings, or a stored value outside
        /// the three cases, select "ask". When the Outlook prompt is disabled, "ask" cannot be
        /// chosen: a stored AskEachTime shows as Never and the Ask button is disabled. Unless the
        /// user then picks Always, saving stores Never.
        /// </summary>
        private void LoadSettings()
        {
            UserSettings settings = this.dataStoreService.Settings;
            _userId = dataStoreService.CurrentUserId;

            if (settings != null)
            {
                UpdateUser(settings.User);

                switch (settings.UseBoxWhenAttachingFile)
                {
                    case UseBoxWhenAttachingFileEnum.Always:
                        this.radioUseBoxWhenAttaching_Always.Checked = true;
                        break;
                    case UseBoxWhenAttachingFileEnum.AskEachTime:
                        this.radioUseBoxWhenAttaching_Ask.Checked = true;
                        break;
                    case UseBoxWhenAttachingFileEnum.Never:
                        this.radioUseBoxWhenAttaching_Never.Checked = true;
                        break;
                    default:
                        this.radioUseBoxWhenAttaching_Ask.Checked = true;
                        break;
                }
                this._defaultFolderId = settings.CustomFolderLocation;
            }
            else
            {
                this.radioUseBoxWhenAttaching_Ask.Checked = true;
            }

            if (CommonFunctions.OutlookPromptDisabled())
            {
                if (this.radioUseBoxWhenAttaching_Ask.Checked)
                {
                    this.radioUseBoxWhenAttaching_Never.Checked = true;
                }

                this.radioUseBoxWhenAttaching_Ask.Enabled = false;
            }
        }

        /// <summary>
        /// Version of the executing assembly; it is formatted into the localized version label.
        /// </summary>
        static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        #endregion // Constructor

        #region Services

        /// <summary>
        /// Each access asks the ServiceLocator for the manager again; none of these properties
        /// caches the result.
        /// </summary>
        private static SettingsViewManager SettingsViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<SettingsViewManager>();
            }
        }

        private static ILoginViewManager LoginViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<ILoginViewManager>();
            }
        }

        private static IFilePickerViewManager PickerViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<IFilePickerViewManager>();
            }
        }

        #endregion // Services

        #region Browse buttons

        /// <summary>
        /// Replaces the designer's placeholder texts with localized strings. The last step
        /// right-aligns the sign-out button at x = client width − button width − 25; with the
        /// designer's sizes that is 341 − 75 − 25 = 241.
        /// </summary>
        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            Text = CommonFunctions.GetString("SettingsTitle");

            userGroupBox.Text = CommonFunctions.GetString("SettingsAccountDetails");
            loginLabel.Text = CommonFunctions.GetString("Updating");

            nameLabel.Text = CommonFunctions.GetString("Updating");

            signOut_button.Text = CommonFunctions.GetString("SignOut");

            grpUseBoxWhenAttaching.Text = CommonFunctions.GetString("UseBoxWhenAttachingLocalFile");
            radioUseBoxWhenAttaching_Always.Text = CommonFunctions.GetString("UseBoxWhenAttachingLocalFileAlways");
            radioUseBoxWhenAttaching_Ask.Text = CommonFunctions.GetString("UseBoxWhenAttachingLocalFileAsk");
            radioUseBoxWhenAttaching_Never.Text = CommonFunctions.GetString("UseBoxWhenAttachingLocalFileNever");

            helpGroupBox.Text = CommonFunctions.GetString("HelpGroupBoxTitle");
            contactSupportLink.Text = CommonFunctions.GetString("ContactSupportString");
            browseHelpLink.Text = CommonFunctions.GetString("BrowseHelpString");
            versionLabel.Text = String.Format(CommonFunctions.GetString("AppVersion"), AssemblyVersion);

            saveButton.Text = CommonFunctions.GetString("SettingsSave");
            cancelButton.Text = CommonFunctions.GetString("SettingsCancel");

            this.signOut_button.Location = new Point(this.ClientSize.Width - this.signOut_button.Width - 25, this.signOut_button.Location.Y);
        }

        /// <summary>
        /// With no stored settings there is nothing to write the choice into, so the form only
        /// closes. When no radio button is checked, the stored choice is left unchanged.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            UserSettings settings = this.dataStoreService.Settings;
            if (settings == null)
            {
                this.Close();
                return;
            }
            
            if (this.radioUseBoxWhenAttaching_Always.Checked)
            {
                settings.UseBoxWhenAttachingFile = UseBoxWhenAttachingFileEnum.Always;
            }
            else if (this.radioUseBoxWhenAttaching_Ask.Checked)
            {
                settings.UseBoxWhenAttachingFile = UseBoxWhenAttachingFileEnum.AskEachTime;
            }
            else if (this.radioUseBoxWhenAttaching_Never.Checked)
            {
                settings.UseBoxWhenAttachingFile = UseBoxWhenAttachingFileEnum.Never;
            }
            
            // Writes back the folder id read at load, so the stored value keeps what it had.
            settings.CustomFolderLocation = this._defaultFolderId;

            // Persists under the user id captured in LoadSettings.
            this.dataStoreService.SaveCurrentSettings(this._userId);
            this.Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void signOut_button_Click(object sender, EventArgs e)
        {
            // Logs out through the login manager; the following Close also runs the FormClosing
            // unsubscribe.
            LoginViewManager.Logout();
            Close();
        }

        #endregion // Browse buttons
    }
}
