/*
 * Dialog for picking resources and a shared-link access level for them. Each selection change
 * rebuilds the access list from the levels every selected item allows, then preselects the
 * strictest access already in effect on their shared links. Insert, or a double click on a file,
 * puts the selection and the chosen level into an AddFromBoxPickerResult on the view manager and
 * closes the form. A finished folder fetch disables Insert and the access list until a new
 * selection is made. Every close cleans up the picker and calls Subscribe on the add-in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Box.Backstage.Utils;
using Box.FileSharing;

namespace Box.OutLook_AddIn.Forms {
    public class AttachFromBoxFilePickerForm : Form {
        /// <summary>
        /// Used with Invoke to run UI changes on the form's thread when an event arrives from
        /// another thread.
        /// </summary>
        private delegate void UpdateUiDelegate();

        private readonly IFilePickerViewManager _pickerViewManager;
        /// <summary>
        /// Pixel offset of the file picker from the form's top-left corner.
        /// </summary>
        private const int _defaultMargin = 3;
        private const string HelpPageUrl = "https://help.example/articles/office-integrations";

        private IContainer components;
        private Button insertButton;
        private Button cancelButton;
        private Box.Backstage.Controls.FilePickerControl filePicker;
        private Label accessLabel;
        private ComboBox accessComboBox;
        private LinkLabel helpLink;

        /// <summary>
        /// InitializeComponent must run first because the controls whose events are wired below are
        /// created there.
        /// </summary>
        public AttachFromBoxFilePickerForm(IFilePickerViewManager viewManager) {
            _pickerViewManager = viewManager;
            InitializeComponent();
            // DropDownList stops typed text, so the user can only choose one of the
            // AccessComboItem entries.
            accessComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            InitializeResources();
            SetControlTabOrder();
            FormClosing += AttachFromBoxFilePickerForm_FormClosing;
            cancelButton.Click += cancelButton_Click;
            insertButton.Click += ProcessSelection;
            helpLink.Click += helpLink_Click;
            helpLink.PreviewKeyDown += HelpLink_PreviewKeyDown;
            filePicker.SelectionChanged += filePicker_SelectionChanged;
            filePicker.FileDoubleClicked += ProcessSelection;
            viewManager.FolderFetchCompleted += viewManager_FolderFetchCompleted;
            accessComboBox.SelectedIndexChanged += accessComboBox_SelectedIndexChanged;
            // Lays the controls out once at the starting client size, before any real resize
            // happens.
            OnResize(null);
        }

        /// <summary>
        /// Return or Space on the focused link opens help, just as a click does.
        /// </summary>
        private void HelpLink_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            if(e.KeyData == Keys.Return || e.KeyData == Keys.Space) {
                OpenHelpPage();
            }
        }

        private void helpLink_Click(object sender, EventArgs e) {
            OpenHelpPage();
        }

        private void OpenHelpPage() {
            Process.Start(HelpPageUrl);
        }

        /// <summary>
        /// Does nothing while the form is disposing or hidden; otherwise the two controls are
        /// disabled, through Invoke when the event comes from another thread.
        /// </summary>
        private void viewManager_FolderFetchCompleted(object sender, EventArgs e) {
            if (!Disposing && Visible) {
                if (insertButton.InvokeRequired) {
                    UpdateUiDelegate d = delegate {
                        insertButton.Enabled = false;
                        accessComboBox.Enabled = false;
                    };
                    Invoke(d);
                }
                else {
                    insertButton.Enabled = false;
                    accessComboBox.Enabled = false;
                }
            }
        }

        /// <summary>
        /// FormClosing runs on every way of closing (Insert, Cancel, the window's close box), so
        /// this cleanup and Subscribe happen on each close.
        /// </summary>
        private void AttachFromBoxFilePickerForm_FormClosing(object sender, FormClosingEventArgs e) {
            filePicker.CleanUp();
            Globals.ThisAddIn.Subscribe();
        }

        /// <summary>
        /// With no common allowed level, only the blank entry is left and gets selected, so Insert
        /// stays disabled even though files are chosen.
        /// </summary>
        private void filePicker_SelectionChanged(object sender, EventArgs e) {
            if(filePicker.SelectedItems().Count > 0) {
                accessComboBox.Enabled = true;
                SetAccessDropDown();
                insertButton.Enabled = ((AccessComboItem)accessComboBox.SelectedItem).AccessType != BoxSharedLinkAccessType.notset;
            }
            else {
                accessComboBox.Enabled = false;
                insertButton.Enabled = false;
            }
        }
        
        /// <summary>
        /// The list must be rebuilt before the selection, because the search for the item to select
        /// runs over the new items; Value cannot fail because the combined level is never null.
        /// </summary>
        private void SetAccessDropDown() {
            PopulateAvailableAccessLevels();
            SetAccessDropDownSelectedIndex(GetCombinedAccessLevel().Value);
        }

        private void SetAccessDropDownSelectedIndex(BoxSharedLinkAccessType accessType) {
            //try to find the one from the list, if it can't be found just select the first index since its blank
            var selectedItem = accessComboBox.Items.Cast<AccessComboItem>().FirstOrDefault(item => item.AccessType == accessType);
            if (selectedItem != null) {
                accessComboBox.SelectedItem = selectedItem;
            }
            else {
                accessComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Works out the levels that every selected item allows: the set starts with all three, and
        /// each item replaces it with its own allowed levels filtered by the set so far. Example: A
        /// allows open and company, B allows company and collaborators, so only company remains. An
        /// item whose tag is not a BoxResource, or whose AllowedAccessLevels is null, empties the
        /// set.
        /// </summary>
        private void PopulateAvailableAccessLevels() {
            var availableLevels = new List<BoxSharedLinkAccessType> {
                BoxSharedLinkAccessType.open,
                BoxSharedLinkAccessType.collaborators,
                BoxSharedLinkAccessType.company
            };
            foreach (ListViewItem item in filePicker.SelectedItems()) {
                List<BoxSharedLinkAccessType> tempLevels = new List<BoxSharedLinkAccessType>();
                if (item.Tag is BoxResource resource && resource.AllowedAccessLevels != null) {
                    tempLevels.AddRange(resource.AllowedAccessLevels.Where(type => availableLevels.Contains(type)));
                }
                availableLevels = tempLevels;
            }
            
            // The blank notset entry always sits at index 0; the real levels follow in a fixed
            // order (open, company, collaborators), whatever order the set is in.
            accessComboBox.Items.Clear();
            accessComboBox.Items.Add(new AccessComboItem(string.Empty, BoxSharedLinkAccessType.notset));
            if (availableLevels.Contains(BoxSharedLinkAccessType.open)) {
                accessComboBox.Items.Add(new AccessComboItem(CommonFunctions.GetString("OpenAccessLabel"), BoxSharedLinkAccessType.open));
            }
            if (availableLevels.Contains(BoxSharedLinkAccessType.company)) {
                accessComboBox.Items.Add(new AccessComboItem(CommonFunctions.GetString("CompanyAccessLabel"), BoxSharedLinkAccessType.company));
            }
            if(availableLevels.Contains(BoxSharedLinkAccessType.collaborators)) {
                accessComboBox.Items.Add(new AccessComboItem(CommonFunctions.GetString("CollaboratorsAccessLabel"), BoxSharedLinkAccessType.collaborators));
            }
        }

        /// <summary>
        /// This method returns the access level with the highest retrictiviness.
        /// So if there are 2 files selected, one with open access and the other with company access
        /// This method will return company access.
        /// This value is used to determine what to select in the access combo drop down
        /// </summary>
        /// <returns></returns>
        private BoxSharedLinkAccessType? GetCombinedAccessLevel() {
            // Starts at notset and only ever takes a non-null value, so it is never null. The
            // first effective access found is always taken, and later ones replace it only if
            // stricter. Example: open (2) then company (1) gives company. Items with no shared
            // link or no effective access are skipped, so if none has one the result stays notset.
            BoxSharedLinkAccessType? accessLevel = BoxSharedLinkAccessType.notset;
            foreach (ListViewItem item in filePicker.SelectedItems()) {
                if (item.Tag is BoxResource resource && resource.SharedLink != null) {
                    if(resource.SharedLink.EffectiveAccess != null) {
                        var effectiveAccess = resource.SharedLink.EffectiveAccess.Value;
                        if(accessLevel == BoxSharedLinkAccessType.notset || AccessStrictness(effectiveAccess) < AccessStrictness(accessLevel.Value)) {
                            accessLevel = effectiveAccess;
                        }
                    }
                }
            }
            return accessLevel;
        }

        /// <summary>
        /// Keeps Insert in step with manual choices: the blank entry disables it.
        /// </summary>
        private void accessComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            insertButton.Enabled = ((AccessComboItem)accessComboBox.SelectedItem).AccessType != BoxSharedLinkAccessType.notset;
        }

        /// <summary>
        /// Shared by the Insert click and a file double click; with the blank entry chosen it
        /// returns without closing, which is what stops a double click from closing the form in
        /// that case.
        /// </summary>
        private void ProcessSelection(object sender, EventArgs e) {
            var accessType = ((AccessComboItem)accessComboBox.SelectedItem).AccessType;
            if(accessType == BoxSharedLinkAccessType.notset) {
                return;
            }

            var result = new AddFromBoxPickerResult {AccessType = accessType };
            foreach (ListViewItem item in filePicker.SelectedItems()) {
                result.SelectedResources.Add(item.Tag as BoxResource);
            }

            // The result is stored on the view manager rather than returned from the form.
            _pickerViewManager.AddFromBoxPickerResult = result;

            // When the view is loaded, remembers the parent of the last back-stack item as the
            // folder to reopen.
            if (_pickerViewManager.CurrentViewState() == ViewState.Loaded) {
                _pickerViewManager.LastViewedFolderId = _pickerViewManager.LastBackStackItem().Parent.Id;
            }

            // OK only when at least one resource was collected; otherwise Abort.
            DialogResult = result.SelectedResources.Count > 0 ? DialogResult.OK : DialogResult.Abort;
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e) {
            // Close still raises FormClosing, so cleanup and Subscribe also run on cancel.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Sets the picker's fixed position and starting size, loads the icon and all texts from
        /// resources, and keeps the access list disabled until something is selected.
        /// </summary>
        private void InitializeResources() {
            filePicker.Location = new Point(_defaultMargin, _defaultMargin);
            filePicker.Size = new Size(670, 300);

            ToolTip toolTip = new ToolTip();
            
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;

            insertButton.Text = CommonFunctions.GetString("ButtonInsert");
            cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
            accessLabel.Text = CommonFunctions.GetString("AccessLabel");
            toolTip.SetToolTip(accessComboBox, CommonFunctions.GetString("ToolTipAccessComboBox"));
            accessComboBox.AccessibleName = CommonFunctions.GetString("ToolTipAccessComboBox");
            
            Text = CommonFunctions.GetString("AttachFromBoxDialogTitle");
            helpLink.Text = CommonFunctions.GetString("SettingsHelpTab");
            helpLink.AccessibleName = CommonFunctions.GetString("SettingsHelpTab");

            accessComboBox.Enabled = false;
        }

        /// <summary>
        /// Anchors everything to the bottom and right edges. Cancel sits 15 px from the right and
        /// 12 px from the bottom, and Insert sits 9 px to its left. Example with the designer sizes
        /// at width 670: Cancel X = 670 − 75 − 15 = 580, Insert X = 580 − 85 − 9 = 486. The access
        /// row sits above the buttons, and the combo box fills the width left between the label and
        /// the help link.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            filePicker.ResizeControl(ClientSize, 60);
            accessLabel.Location = new Point(accessLabel.Location.X, ClientSize.Height - accessLabel.Height - cancelButton.Height - 30);
            accessComboBox.Location = new Point(accessLabel.Location.X + accessLabel.Width + 9, ClientSize.Height - accessComboBox.Height - cancelButton.Height - 27);
            accessComboBox.Size = new Size(ClientSize.Width - accessLabel.Width - helpLink.Width - 30, accessComboBox.Height);
            helpLink.Location = new Point(ClientSize.Width - helpLink.Width - 6, accessComboBox.Location.Y + 3);
            //move the buttons onto the bottom
            cancelButton.Location = new Point(ClientSize.Width - cancelButton.Width - 15, ClientSize.Height - cancelButton.Height - 12);
            insertButton.Location = new Point(cancelButton.Location.X - insertButton.Width - 9, cancelButton.Location.Y);
        }
        
        /// <summary>
        /// Lower values are more restrictive:
        /// collaborators, then company, then open.
        /// </summary>
        private int AccessStrictness(BoxSharedLinkAccessType access) {
            switch (access) {
                case BoxSharedLinkAccessType.collaborators:
                    return 0;
                case BoxSharedLinkAccessType.company:
                    return 1;
                case BoxSharedLinkAccessType.open:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Tab order runs from label to combo box, help link, Insert and Cancel (indexes 10 to 14).
        /// </summary>
        private void SetControlTabOrder() {
            helpLink.TabIndex = 12;
            accessComboBox.TabIndex = 11;
            accessLabel.TabIndex = 10;
            insertButton.TabIndex = 13;
            cancelButton.TabIndex = 14;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.insertButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.accessLabel = new System.Windows.Forms.Label();
            this.accessComboBox = new System.Windows.Forms.ComboBox();
            this.helpLink = new System.Windows.Forms.LinkLabel();
            this.filePicker = new Box.Backstage.Controls.FilePickerControl(true, false, false);
            this.SuspendLayout();
            // 
            // selectFolderButton
            // 
            this.insertButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.insertButton.Location = new System.Drawing.Point(491, 302);
            this.insertButton.Name = "selectFolderButton";
            this.insertButton.Size = new System.Drawing.Size(85, 23);
            this.insertButton.UseVisualStyleBackColor = true;
            this.insertButton.Enabled = false;
            // 
            // cancelButton
            // 
            this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cancelButton.Location = new System.Drawing.Point(583, 302);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // accessLabel
            // 
            this.accessLabel.AutoSize = true;
            this.accessLabel.Location = new System.Drawing.Point(12, 271);
            this.accessLabel.Name = "label1";
            this.accessLabel.Size = new System.Drawing.Size(35, 13);
            this.accessLabel.Text = "label1";
            // 
            // comboBox1
            // 
            this.accessComboBox.FormattingEnabled = true;
            this.accessComboBox.Location = new System.Drawing.Point(66, 268);
            this.accessComboBox.Name = "comboBox1";
            this.accessComboBox.Size = new System.Drawing.Size(394, 21);
            // 
            // helpLink
            // 
            this.helpLink.AutoSize = true;
            this.helpLink.Location = new System.Drawing.Point(467, 271);
            this.helpLink.Name = "helpLink";
            // 
            // AttachFromBoxFilePickerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(670, 351);
            this.Controls.Add(this.accessComboBox);
            this.Controls.Add(this.helpLink);
            this.Controls.Add(this.accessLabel);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.insertButton);
            this.Controls.Add(this.filePicker);
            this.MinimumSize = new System.Drawing.Size(686, 390);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FolderPickerWithAccessForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        #endregion

        /// <summary>
        /// Combo box entry that pairs a display label with an access level; the combo box shows
        /// ToString, so the notset entry appears blank.
        /// </summary>
        internal class AccessComboItem {
            private readonly string _label;

            internal AccessComboItem(string label, BoxSharedLinkAccessType accessType) {
                _label = label;
                AccessType = accessType;
            }

            public BoxSharedLinkAccessType AccessType { get; private set; }

            public override string ToString() {
                return _label;
            }
        }
    }
}
