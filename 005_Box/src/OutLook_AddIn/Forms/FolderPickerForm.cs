/*
 * Lets the user choose the folder that a mail's attachments are saved to, wrapping a
 * FilePickerControl that shares its browsing state with the picker view manager. The save button
 * is checked again on every selection change and every finished folder fetch. With a folder
 * selected the button opens that folder; otherwise it saves into the folder on view. A save sets
 * DefaultSelectedFolder and DialogResult.OK, and closing in any way removes the fetch handler and
 * calls Globals.ThisAddIn.Subscribe.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Controls;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;

namespace Box.OutLook_AddIn.Forms
{
    /// <summary>
    /// Form to pick the folder the attachments of a received mail are saved to.
    /// </summary>
    public class FolderPickerForm : Form
    {
        /// <summary>
        /// Spacing unit for layout; OnResize uses it as 15 pixels at the right, 12 at the bottom
        /// and 9 between the buttons.
        /// </summary>
        private int _defaultMargin = 3;
        private readonly int _attachmentCount;
        private Button saveButton;
        private Button cancelButton;
        private FilePickerControl filePicker;

        public FolderPickerForm(int attachmentCount)
        {
            _attachmentCount = attachmentCount;
            InitializeComponent();
            InitializeResources();

            // The save button stays disabled until the folder contents have been fetched.
            saveButton.Enabled = false;

            cancelButton.Click += cancelButton_Click;
            saveButton.Click += saveButton_Click;
            filePicker.SelectionChanged += (s, e) => UpdateButton();
            // The manager comes from the service locator, not from this form, so this handler is
            // removed again in FormClosing.
            FilePickerViewManager.FolderFetchCompleted += FilePickerViewManager_FolderFetchCompleted;
            FormClosing += FolderPickerForm_FormClosing;
            // Places the buttons once before any real resize, using the initial client size.
            this.OnResize(null);
        }

        /// <summary>
        /// The folder on view when the user saved.
        /// </summary>
        public BoxFolder DefaultSelectedFolder { get; private set; }

        private void FolderPickerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            FilePickerViewManager.FolderFetchCompleted -= FilePickerViewManager_FolderFetchCompleted;
            Globals.ThisAddIn.Subscribe();
        }

        private void FilePickerViewManager_FolderFetchCompleted(object sender, EventArgs e)
        {
            // When the event arrives off the UI thread, Invoke runs UpdateButton there and blocks
            // until it finishes.
            if (!this.Disposing)
            {
                if (saveButton.InvokeRequired)
                {
                    this.Invoke(new Action(UpdateButton));
                }
                else
                {
                    UpdateButton();
                }
            }
        }

        /// <summary>
        /// A selected folder is opened by the button; otherwise it saves into the folder on view,
        /// which search results do not have.
        /// </summary>
        private void UpdateButton()
        {
            // Only the first selected item decides the mode.
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                saveButton.Text = CommonFunctions.GetString("FilePickerOpen");
                saveButton.Enabled = true;
            }
            else
            {
                saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
                saveButton.Enabled = FilePickerViewManager.CurrentViewState() == ViewState.FolderView;
            }
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                // Opens the selected folder inside the picker; the form stays open and nothing is
                // saved.
                filePicker.OpenFileFolder_Click(sender, e);
            }
            else if (FilePickerViewManager.CurrentViewState() == ViewState.FolderView)
            {
                // The last back-stack item's Parent is the folder on view; its id is also stored
                // on the shared manager as LastViewedFolderId.
                DefaultSelectedFolder = FilePickerViewManager.LastBackStackItem().Parent;
                FilePickerViewManager.LastViewedFolderId = DefaultSelectedFolder.Id;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeResources()
        {
            filePicker.Location = new Point(_defaultMargin, _defaultMargin);
            filePicker.Size = new Size(670, 300);
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            Text = string.Format(CommonFunctions.GetString("SavingToBoxDialogTitle"), _attachmentCount);
            saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
            cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            filePicker.ResizeControl(this.ClientSize, 40);
            // Anchors the buttons to the bottom-right corner; with a 670 by 351 client area,
            // cancel (75 by 23) lands at 580,316 and save (85 wide) at 486,316.
            cancelButton.Location = new Point(ClientSize.Width - cancelButton.Width - _defaultMargin * 5, ClientSize.Height - cancelButton.Height - _defaultMargin * 4);
            saveButton.Location = new Point(cancelButton.Location.X - saveButton.Width - _defaultMargin * 3, cancelButton.Location.Y);
        }

        private IFilePickerViewManager FilePickerViewManager
        {
            get
            {
                // Resolved from the service locator on each access rather than kept in a field.
                return ServiceLocator.Instance.GetService<IFilePickerViewManager>();
            }
        }

        private void InitializeComponent()
        {
            this.saveButton = new Button();
            this.cancelButton = new Button();
            this.filePicker = new FilePickerControl(false, false, false);
            this.SuspendLayout();
            this.saveButton.FlatStyle = FlatStyle.Flat;
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new Size(85, 23);
            this.saveButton.TabIndex = 1;
            this.cancelButton.FlatStyle = FlatStyle.Flat;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(670, 351);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.filePicker);
            this.MinimumSize = new Size(686, 390);
            this.Name = "FolderPickerForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }
    }
}
