using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage;
using Box.Backstage.Controls;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.OutLook_AddIn.Properties;

namespace Box.OutLook_AddIn.Forms
{
    /// <summary>
    /// Form to pick a folder location on which to save the attachment/Email to the cloud storage.
    /// </summary>
    public class FolderPickerWithAccessForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private int _defaultMargin = 3;
        private Button uploadButton;
        private Button cancelButton;
        private FilePickerControl filePicker;

        private LinkLabel helpLink;
        private Label accessLabel;
        private ComboBox accessComboBox;

        /// <summary>
        /// Constructor
        /// </summary>
        public FolderPickerWithAccessForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            //force non-editable dropdown
            accessComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            //Initialize resources for this form.
            InitializeResources();

            // The upload button stays disabled until the folder contents have been fetched.
            uploadButton.Enabled = false;

            cancelButton.Click += cancelButton_Click;
            uploadButton.Click += selectFolderButton_Click;
            helpLink.Click += helpLink_Click;
            helpLink.PreviewKeyDown += HelpLink_PreviewKeyDown;
            this.FormClosing += FolderPickerWithAccessForm_FormClosing;
            filePicker.SelectionChanged += filePicker_SelectionChanged;
            // This subscription is on a service-located manager that outlives the form; the form
            // is reachable from that event until the handler is removed.
            FilePickerViewManager.FolderFetchCompleted += FilePickerViewManager_FolderFetchCompleted;

            // Runs the layout once so the controls are placed for the initial client size before
            // the first real resize.
            this.OnResize(null);
        }

        private void HelpLink_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Enter and Space open help from the keyboard, since the Click handler is not raised
            // for them while the link has focus.
            if(e.KeyData == Keys.Enter || e.KeyData == Keys.Space)
            {
                OpenHelpPage();
            }
        }

        private void helpLink_Click(object sender, EventArgs e)
        {
            OpenHelpPage();
        }

        private void OpenHelpPage()
        {
            System.Diagnostics.Process.Start("https://support.vendor.example/hc/en-us/articles/office-integrations");
        }

        private void FolderPickerWithAccessForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing by any route, whether OK, Cancel or the window close box, removes the fetch
            // handler and triggers the add-in's Subscribe call.
            FilePickerViewManager.FolderFetchCompleted -= FilePickerViewManager_FolderFetchCompleted;
            Globals.ThisAddIn.Subscribe();
        }

        /// <summary>
        /// Structure for combo box item
        /// </summary>
        internal class AccessComboItem
        {
            private string _label;
            
            /// <summary>
            /// The label is what the combo box shows, through ToString; AccessType is what Result
            /// hands back.
            /// </summary>
            internal AccessComboItem(string label, BoxSharedLinkAccessType accessType)
            {
                this._label = label;
                this.AccessType = accessType;
            }

            public BoxSharedLinkAccessType AccessType { get; private set; }


            /// <summary>
            /// ToString function
            /// </summary>
            /// <returns>Label to display</returns>
            public override string ToString()
            {
                return this._label;
            }
        }

        /// <summary>
        /// Delegate to invoke the event on the UI thread
        /// </summary>
        private delegate void UpdateUIDelegate();

        //
        // 1. To pass/return back anything to the callee from a form,
        // expose a property in the form class, extract the values required
        // from a form control to set that property.
        //
        // 2. To return back useful status of the Form.
        //
        public FolderPickerWithAccessResult Result()
        {
            // Right now we are returning back only the AccessType.
            var result = new FolderPickerWithAccessResult();

            // A null SelectedItem (empty list, for example in search results) yields the default
            // access type rather than one of the listed levels.
            result.AccessType = accessComboBox.SelectedItem == null ? BoxSharedLinkAccessType.@default : (accessComboBox.SelectedItem as AccessComboItem).AccessType;

            return result;
        }

        #region EventHandler

        private void filePicker_SelectionChanged(object sender, EventArgs e)
        {
            // The selected row's Tag holds the resource, and only the first selected item decides
            // the button state: a folder makes the button open it, a file or no selection makes it
            // upload into the current folder.
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                uploadButton.Enabled = true;
                uploadButton.Text = CommonFunctions.GetString("FilePickerOpen");
            }
            else if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                // Search results have no current folder to upload into, so the button is disabled
                // there.
                if (this.FilePickerViewManager.CurrentViewState() == ViewState.SearchResults)
                {
                    this.uploadButton.Enabled = false;
                    uploadButton.Text = CommonFunctions.GetString("FilePickerOpen");
                }
                else
                {
                    this.uploadButton.Enabled = true;
                    uploadButton.Text = CommonFunctions.GetString("UploadButtonText");
                }
            }
            else if (filePicker.SelectedItems().Count == 0)
            {
                if (this.FilePickerViewManager.CurrentViewState() == ViewState.SearchResults)
                {
                    this.uploadButton.Enabled = false;
                    uploadButton.Text = CommonFunctions.GetString("UploadButtonText");
                }
                else
                {
                    this.uploadButton.Enabled = true;
                    uploadButton.Text = CommonFunctions.GetString("UploadButtonText");
                }
            }
        }

        private void FilePickerViewManager_FolderFetchCompleted(object sender, EventArgs e)
        {
            // The handler is attached to the shared view manager, not to this form, so it can fire
            // while the form is being torn down or after it was disposed; the Disposing and
            // IsDisposed checks skip updating controls in that case.
            if (!this.Disposing && !this.IsDisposed) // make sure the form is not closed, else handle options accordingly
            {
                // The fetch may complete off the UI thread; controls must then be touched through
                // Invoke, which blocks until UpdatePicker has run on the UI thread.
                if (uploadButton.InvokeRequired)
                {
                    this.Invoke(new UpdateUIDelegate(UpdatePicker));
                }
                else
                {
                    UpdatePicker();
                }
            }
        }

        private void UpdatePicker()
        {
            // Search results disable the access list as well, because its levels depend on a
            // single parent folder.
            if (this.FilePickerViewManager.CurrentViewState() == ViewState.SearchResults)
            {
                this.uploadButton.Text = CommonFunctions.GetString("FilePickerOpen");
                this.uploadButton.Enabled = false;
                this.accessComboBox.Enabled = false;
            }
            else
            {
                this.uploadButton.Text = CommonFunctions.GetString("UploadButtonText");
                this.uploadButton.Enabled = true;
                this.accessComboBox.Enabled = true;
                // The offered levels are rebuilt on every completed fetch, because each folder can
                // allow different sharing levels.
                this.PopulateAccessDropDown();
            }
        }

        private void PopulateAccessDropDown()
        {
            accessComboBox.Items.Clear();
            // Only the Default view state fills the list; in any other state the items stay
            // cleared, and SelectedItem then reads as null, which Result maps to the default
            // access type.
            if (this.FilePickerViewManager.CurrentViewState() == ViewState.Default)
            {
                //value of Parent of last BackStackItem is populated while fetching folder details
                var parentFolder = this.FilePickerViewManager.LastBackStackItem().Parent;

                //If Root i.e. parentFolder id = 0, allowed access levels will be empty, all levels of sharing be allowed by default
                if(parentFolder.Id.Equals(Constants.RootFolderId))
                {
                    accessComboBox.Items.Add(new AccessComboItem($"{CommonFunctions.GetString("OpenAccessLabel")}", BoxSharedLinkAccessType.open));
                    accessComboBox.Items.Add(new AccessComboItem($"{CommonFunctions.GetString("CompanyAccessLabel")}", BoxSharedLinkAccessType.company));
                    accessComboBox.Items.Add(new AccessComboItem($"{CommonFunctions.GetString("CollaboratorsAccessLabel")}", BoxSharedLinkAccessType.collaborators));
                }
                else
                {
                    //all access levels present in allowed_access_levels collection will be allowed and listed
                    foreach (var accessType in parentFolder.AllowedAccessLevels)
                    {
                        // Only open, company and collaborators are offered; any other value in
                        // AllowedAccessLevels is skipped without an entry.
                        switch (accessType)
                        {
                            case BoxSharedLinkAccessType.open:
                                accessComboBox.Items.Add(new AccessComboItem($"{CommonFunctions.GetString("OpenAccessLabel")}", BoxSharedLinkAccessType.open));
                                break;
                            case BoxSharedLinkAccessType.company:
                                accessComboBox.Items.Add(new AccessComboItem($"{CommonFunctions.GetString("CompanyAccessLabel")}", BoxSharedLinkAccessType.company));
                                break;
                            case BoxSharedLinkAccessType.collaborators:
                                accessComboBox.Items.Add(new AccessComboItem($"{CommonFunctions.GetString("CollaboratorsAccessLabel")}", BoxSharedLinkAccessType.collaborators));
                                break;
                        }
                    }
                }
                // Selects the first entry so Result returns a concrete level; on the root branch
                // that is the open level. If AllowedAccessLevels yields none of the three handled
                // values, the list is empty and no entry is selected.
                if (accessComboBox.Items.Count > 0)
                {
                    accessComboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Handler for the Select Folder button.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void selectFolderButton_Click(object sender, EventArgs e)
        {
            // With a folder selected the button drills into that folder instead of closing, so the
            // upload target is always the folder currently being viewed, not the selected row.
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                filePicker.OpenFileFolder_Click(sender, e);
            }
            else if (FilePickerViewManager.CurrentViewState() != ViewState.SearchResults)
            {
                DialogResult = DialogResult.OK;
                // The Parent of the last back-stack item is the folder on view; its Id is kept so
                // a later picker can reopen at the same place. Both null-conditionals leave the Id
                // null when the back stack is empty.
                FilePickerViewManager.LastViewedFolderId = FilePickerViewManager.LastBackStackItem()?.Parent?.Id;
                this.Close();
            }
        }

        /// <summary>
        /// Handler for the Cancel button.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        #endregion EventHandler

        #region Helper methods for the form.

        /// <summary>
        /// Initializes resources for this form.
        /// </summary>
        private void InitializeResources()
        {
            filePicker.Location = new Point(_defaultMargin, _defaultMargin);
            filePicker.Size = new Size(670, 300);

            this.Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            // The title format string receives the signed-in user's login as its first argument.
            this.Text = string.Format(CommonFunctions.GetString("UploadToBoxPickerTitle"), LoginViewManager.AuthenticatedUser().Login);
            uploadButton.Text = CommonFunctions.GetString("UploadButtonText");
            cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");

            helpLink.Text = CommonFunctions.GetString("SettingsHelpTab");

            accessLabel.Text = CommonFunctions.GetString("AccessLabel");
        }

        /// <summary>
        /// Resize the form
        /// </summary>
        /// <param name="e">Event args</param>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // make it 60 so that the filePicker label is shown at least partially
            int filePickerHeightMargin = 60;

            filePicker.ResizeControl(this.ClientSize, filePickerHeightMargin);
           
            // The access row is anchored upward from the bottom edge. Example with the default
            // margin 3: label top = client height − label height − button height − 30.
            accessLabel.Location = new System.Drawing.Point(accessLabel.Location.X, ClientSize.Height - accessLabel.Height - cancelButton.Height - _defaultMargin * 10);
            accessComboBox.Location = new System.Drawing.Point(accessLabel.Location.X + accessLabel.Width + _defaultMargin * 3, ClientSize.Height - accessComboBox.Height - cancelButton.Height - _defaultMargin * 9);
            // The combo box fills the width that remains between the label and the help link.
            accessComboBox.Size = new System.Drawing.Size(ClientSize.Width - accessLabel.Width - helpLink.Width - _defaultMargin * 10, accessComboBox.Height);

            helpLink.Location = new System.Drawing.Point(ClientSize.Width - helpLink.Width - _defaultMargin * 2, accessComboBox.Location.Y + _defaultMargin);

            cancelButton.Location = new System.Drawing.Point(ClientSize.Width - cancelButton.Width - _defaultMargin * 5, ClientSize.Height - cancelButton.Height - _defaultMargin * 4);
            // The upload button sits to the left of Cancel with a 9 pixel gap, on the same row.
            uploadButton.Location = new System.Drawing.Point(cancelButton.Location.X - uploadButton.Width - _defaultMargin * 3, (cancelButton.Location.Y));
        }

        /// <summary>
        /// Helper to get the ILoginViewManager
        /// </summary>
        private ILoginViewManager LoginViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<ILoginViewManager>();
            }
        }

        /// <summary>
        /// Helper to get the IFilePickerViewManager
        /// </summary>
        private IFilePickerViewManager FilePickerViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<IFilePickerViewManager>();
            }
        }
        #endregion
        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.uploadButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.accessLabel = new System.Windows.Forms.Label();
            this.accessComboBox = new System.Windows.Forms.ComboBox();
            this.filePicker = new Box.Backstage.Controls.FilePickerControl(false, false, false);
            this.helpLink = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // selectFolderButton
            // 
            this.uploadButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.uploadButton.Location = new System.Drawing.Point(491, 302);
            this.uploadButton.Name = "selectFolderButton";
            this.uploadButton.Size = new System.Drawing.Size(85, 23);
            this.uploadButton.TabIndex = 1;
            this.uploadButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cancelButton.Location = new System.Drawing.Point(583, 302);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.accessLabel.AutoSize = true;
            this.accessLabel.Location = new System.Drawing.Point(12, 271);
            this.accessLabel.Name = "label1";
            this.accessLabel.Size = new System.Drawing.Size(35, 13);
            this.accessLabel.TabIndex = 4;
            this.accessLabel.Text = "label1";
            // 
            // comboBox1
            // 
            this.accessComboBox.FormattingEnabled = true;
            this.accessComboBox.Location = new System.Drawing.Point(66, 268);
            this.accessComboBox.Name = "comboBox1";
            this.accessComboBox.Size = new System.Drawing.Size(394, 21);
            this.accessComboBox.TabIndex = 5;
            // 
            // helpLink
            // 
            this.helpLink.AutoSize = true;
            this.helpLink.Location = new System.Drawing.Point(467, 271);
            this.helpLink.Name = "helpLink";
            this.helpLink.AutoSize = true;
            this.helpLink.TabIndex = 6;
            // 
            // FolderPickerWithAccessForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(670, 351);
            this.Controls.Add(this.accessComboBox);
            this.Controls.Add(this.accessLabel);
            this.Controls.Add(this.helpLink);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.uploadButton);
            this.Controls.Add(this.filePicker);
            this.MinimumSize = new Size(686, 390);
            this.Name = "FolderPickerWithAccessForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

    /// <summary>
    /// Class to expose the result of the Form, in this case, the selected access level.
    /// </summary>
    public class FolderPickerWithAccessResult: IFolderPickerWithAccessResult
    {
        public BoxFolder SelectedFolder { set; get; }

        public BoxSharedLinkAccessType AccessType { set; get; }
        
    }
}
