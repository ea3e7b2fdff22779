/*
 * Lets the user choose a Box folder or file, a file name and a format, then queues an upload of
 * the current document there and closes. The constructor builds the controls, puts the stem of the
 * given file name in the name box and selects a matching format. Its explicit OnResize call lays
 * out the controls and binds the format list. Double-click, Enter and the save button each end in
 * QueueUploadAndClose, directly or through UploadingFile, and that method hands the request to the
 * file view manager with the share and view flags. Folder fetch results from the view manager
 * switch the form between read-only and writable states, and closing the form detaches that
 * handler.
 */
using Box.Backstage.Controls;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
    public class FilePickerSaveForm : Form
    {
        #region Service

        /// <summary>
        /// Resolved from the shared ServiceLocator on every access; the view state and the back
        /// stack of visited folders used throughout the form come from this service.
        /// </summary>
        private static IFilePickerViewManager FilePickerViewManager => ServiceLocator.Instance.GetService<IFilePickerViewManager>();

        private static IMessageService MessageService => ServiceLocator.Instance.GetService<IMessageService>();

        #endregion Service

        #region Member and Constructor

        /// <summary>
        /// Forwarded unchanged to FileViewManager.QueueUpload in QueueUploadAndClose, together with
        /// _isViewRequest.
        /// </summary>
        private readonly bool _isShareRequest;
        private readonly bool _isViewRequest;

        #endregion Member and Constructor

        #region Designer Code

        private System.ComponentModel.IContainer components = null;
        private Button cancelButton;
        private Button saveButton;
        private TextBox fileNameTextBox;
        private Label fileNameLabel;
        private Label saveAsTypeLabel;
        private FilePickerControl filePicker;
        private ComboBox extensionsCombo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The positions set here are only a starting point: OnResize recomputes the locations and
        /// widths of the buttons, labels, text box and combo, starting with the explicit call in
        /// the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cancelButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.fileNameTextBox = new System.Windows.Forms.TextBox();
            this.fileNameLabel = new System.Windows.Forms.Label();
            this.saveAsTypeLabel = new System.Windows.Forms.Label();
            this.filePicker = new Box.Backstage.Controls.FilePickerControl(false, true, false);
            this.extensionsCombo = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            //
            // cancelButton
            //
            this.cancelButton.Location = new System.Drawing.Point(575, 318);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.UseVisualStyleBackColor = true;
            //
            // saveButton
            //
            this.saveButton.Location = new System.Drawing.Point(494, 318);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.UseVisualStyleBackColor = true;
            //
            // fileNameTextBox
            //
            this.fileNameTextBox.Location = new System.Drawing.Point(53, 281);
            this.fileNameTextBox.Name = "fileNameTextBox";
            this.fileNameTextBox.Size = new System.Drawing.Size(597, 20);
            //
            // fileNameLabel
            //
            this.fileNameLabel.AutoSize = true;
            this.fileNameLabel.Location = new System.Drawing.Point(3, 284);
            this.fileNameLabel.Name = "fileNameLabel";
            this.fileNameLabel.Size = new System.Drawing.Size(35, 13);
            //
            // saveAsTypeLabel
            //
            this.saveAsTypeLabel.AutoSize = true;
            this.saveAsTypeLabel.Location = new System.Drawing.Point(3, 300);
            this.saveAsTypeLabel.Name = "saveAsTypeLabel";
            this.saveAsTypeLabel.Size = new System.Drawing.Size(35, 13);
            //
            // filePicker
            //
            this.filePicker.Location = new System.Drawing.Point(0, 0);
            this.filePicker.Name = "filePicker";
            this.filePicker.Size = new System.Drawing.Size(670, 341);
            //
            // extensionsCombo
            //
            this.extensionsCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.extensionsCombo.FormattingEnabled = true;
            this.extensionsCombo.Location = new System.Drawing.Point(300, 318);
            this.extensionsCombo.Name = "extensionCombo";
            this.extensionsCombo.Size = new System.Drawing.Size(597, 21);
            //
            // FilePickerSaveForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(670, 350);
            this.Controls.Add(this.fileNameLabel);
            this.Controls.Add(this.fileNameTextBox);
            this.Controls.Add(this.saveAsTypeLabel);
            this.Controls.Add(this.extensionsCombo);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.filePicker);
            this.MinimumSize = new System.Drawing.Size(686, 420);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Name = "FilePickerSaveForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer Code

        #region constructor

        public FilePickerSaveForm(string fileName, bool isShareRequest, bool isViewRequest)
        {
            InitializeComponent();
            // Must follow InitializeComponent because it sets texts on the controls created there;
            // the AutoSize labels need their texts before OnResize measures their widths.
            InitializeResources();
            _isShareRequest = isShareRequest;
            _isViewRequest = isViewRequest;

            // Forces the first layout pass, which also binds the format list because the combo has
            // no data source yet; SelectExtension below needs those items to exist.
            OnResize(null);

            FormClosing += FilePickerSaveForm_FormClosing;
            filePicker.SelectionChanged += filePicker_SelectionChanged;
            filePicker.FileDoubleClicked += filePicker_FileDoubleClicked;
            FilePickerViewManager.FolderFetchCompleted += FilePickerViewManager_FolderFetchCompleted;
            saveButton.Click += saveButton_Click;
            cancelButton.Click += cancelButton_Click;
            fileNameTextBox.Click += fileNameTextBox_Click;
            // Only the stem goes in the box, so "report.docx" shows as "report"; the format combo
            // supplies the extension.
            fileNameTextBox.Text = System.IO.Path.GetFileNameWithoutExtension(fileName);
            fileNameTextBox.KeyPress += fileNameTextBox_KeyPress;
            SelectExtension(fileName, extensionsCombo);
            // Subscribed after SelectExtension, so the initial programmatic selection does not
            // reach this handler.
            extensionsCombo.SelectedValueChanged += extensionsCombo_SelectedValueChanged;

            SetControlTabOrder();
        }

        /// <summary>
        /// Picks the first combo item whose Extensions list contains the file's extension, compared
        /// without the dot and ignoring case, so "Plan.DOCX" yields "DOCX", which matches an item
        /// that lists "docx". With a blank name, no extension or no match, the current selection is
        /// kept.
        /// </summary>
        private void SelectExtension(string fileName, ComboBox extensionsCombo)
        {
            if (!string.IsNullOrWhiteSpace(fileName) && extensionsCombo != null)
            {
                string ext = System.IO.Path.GetExtension(fileName);
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    ext = ext.Replace(".", string.Empty);

                    foreach (SavingFileFormat savingFileFormat in extensionsCombo.Items)
                    {
                        foreach (var extension in savingFileFormat.Extensions)
                        {
                            if (!string.IsNullOrWhiteSpace(extension) && !string.IsNullOrWhiteSpace(ext) && extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase))
                            {
                                extensionsCombo.SelectedItem = savingFileFormat;
                                // Stops at the first match, so when two formats share an extension
                                // the earlier item in the list wins.
                                return;
                            }
                        }
                    }
                }
            }
        }

        #endregion constructor

        #region Impl

        /// <summary>
        /// Resetting DataSource to null first makes the combo rebind to a fresh list. OnResize
        /// calls this only while the combo has no data source, so later resizes keep the selected
        /// format.
        /// </summary>
        private void PopulateSupportedExtensions()
        {
            extensionsCombo.DataSource = null;
            extensionsCombo.DataSource = new BindingSource(CommonFunctions.SupportedDocumentType(), null);
            extensionsCombo.DisplayMember = "Description";
            extensionsCombo.ValueMember = "FileFormat";

            // Syncs the picker with the bound list's initial selection; later user choices reach
            // it through extensionsCombo_SelectedValueChanged.
            filePicker.FileFormat = (SavingFileFormat)extensionsCombo.SelectedItem;
        }

        /// <summary>
        /// Only Enter does anything here. Unlike saveButton_Click, it does not check for a selected
        /// folder first; it goes straight to the upload path with the trimmed name.
        /// </summary>
        private void fileNameTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            string fileToSaveName = fileNameTextBox.Text.Trim();
            SavingFileFormat fileFormat = (SavingFileFormat)extensionsCombo.SelectedItem;
            switch (e.KeyChar)
            {
                // Enter
                case '\r':
                    // A name that is blank or only whitespace is ignored, because trimming leaves
                    // it empty.
                    if (!string.IsNullOrEmpty(fileToSaveName))
                    {
                        UploadingFile(fileToSaveName, fileFormat);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Sets the save button's caption and also returns it. The open caption is used only when
        /// the name box is blank and the folder is read-only; every other case gets the save
        /// caption.
        /// </summary>
        private string UpdateSaveButtonText(bool readonlyCondition)
        {
            if (string.IsNullOrWhiteSpace(fileNameTextBox.Text) && readonlyCondition)
            {
                return saveButton.Text = CommonFunctions.GetString("FilePickerOpen");
            }
            else
            {
                return saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
            }
        }

        /// <summary>
        /// The view manager may raise this off the UI thread, so the control updates are marshalled
        /// through Invoke when needed. A fetch error only disables saving. A read-only result locks
        /// the name box and disables saving, and any other state unlocks both.
        /// </summary>
        private void FilePickerViewManager_FolderFetchCompleted(object sender, EventArgs e)
        {
            if (FilePickerViewManager.CurrentViewState() == ViewState.ErrorFetchingFolders)
            {
                saveButton.Enabled = false;
            }
            else
            {
                bool readOnly = FilePickerViewManager.CurrentViewState() == ViewState.ReadOnlyFoldersReturned;
                // Skips the control updates once disposal of the form has begun.
                if (!Disposing)
                {
                    if (fileNameTextBox.InvokeRequired)
                    {
                        var d = new UpdateUiDelegate(() =>
                        {
                            fileNameTextBox.ReadOnly = readOnly;
                            saveButton.Text = UpdateSaveButtonText(readonlyCondition: readOnly);
                            saveButton.Enabled = !readOnly;
                        });
                        Invoke(d);
                    }
                    else
                    {
                        fileNameTextBox.ReadOnly = readOnly;
                        saveButton.Text = UpdateSaveButtonText(readonlyCondition: readOnly);
                        saveButton.Enabled = !readOnly;
                    }
                }
            }
        }

        private delegate void UpdateUiDelegate();

        /// <summary>
        /// Double-clicking a file saves over it as a new version. There is no prompt when it is the
        /// document already open from Box (same Id); otherwise it happens only after the user
        /// confirms. The file's own name is used, not the text in the name box.
        /// </summary>
        private void filePicker_FileDoubleClicked(object sender, EventArgs e)
        {
            if (!CommonFunctions.DocumentHasNeverBeenSaved())
            {
                CommonFunctions.DocumentExtension();
            }

            SavingFileFormat fileFormat = (SavingFileFormat)extensionsCombo.SelectedItem;
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                var file = filePicker.SelectedItems()[0].Tag as BoxFile;
                if (FileViewManager.ActiveDocumentIsBoxFile && FileViewManager.CurrentActiveBoxFile().Id.Equals(file.Id))
                {
                    QueueUploadAndClose(file.Name, null, fileFormat, file, null);
                }
                else
                {
                    if (MessageService.ShowDialog(MessageBoxButtons.OKCancel, "UploadAsNewVersionPrompt") == DialogResult.OK)
                    {
                        QueueUploadAndClose(file.Name, null, fileFormat, file, null);
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the picker selection stops the save button from acting as an open-folder
        /// button, and the save caption is restored.
        /// </summary>
        private void fileNameTextBox_Click(object sender, EventArgs e)
        {
            filePicker.ClearAllSelection();
            saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
        }

        /// <summary>
        /// The save button also serves to open folders. A selected folder switches it to the open
        /// caption; a selected file copies its name into the name box. With nothing selected, the
        /// button is enabled only in the DefaultGetFolder view state.
        /// </summary>
        private void filePicker_SelectionChanged(object sender, EventArgs e)
        {
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                saveButton.Enabled = true;
                saveButton.Text = CommonFunctions.GetString("FilePickerOpen");
            }
            else if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                // The full name includes its extension, so when the selected format lists that
                // extension, UploadingFile appends nothing and matches this same file as the
                // existing one.
                fileNameTextBox.Text = ((BoxFile)filePicker.SelectedItems()[0].Tag).Name;
                saveButton.Enabled = true;
                saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
            }
            else if (filePicker.SelectedItems().Count == 0)
            {
                saveButton.Enabled = FilePickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder;
            }
        }

        /// <summary>
        /// With a folder selected the button opens that folder; otherwise it uploads under the
        /// trimmed name and the chosen format.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFolder)
            {
                filePicker.OpenFileFolder_Click(sender, e);
            }
            else
            {
                var fileToSaveName = fileNameTextBox.Text.Trim();
                var fileFormat = (SavingFileFormat)extensionsCombo.SelectedItem;
                UploadingFile(fileToSaveName, fileFormat);
            }
        }

        /// <summary>
        /// Every caller here passes null for path. DialogResult is set to OK before Close so the
        /// caller of the dialog sees success. In the DefaultGetFolder state, the parent of the last
        /// back-stack entry is stored as the folder to show next time.
        /// </summary>
        private void QueueUploadAndClose(string fileName, string path, object fileFormat, BoxFile destinationFile, BoxFolder destinationFolder)
        {
            FileViewManager.QueueUpload(fileName, path, fileFormat, destinationFile, destinationFolder, _isShareRequest, _isViewRequest);
            DialogResult = DialogResult.OK;
            if (FilePickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder)
            {
                FilePickerViewManager.LastViewedFolderId = FilePickerViewManager.LastBackStackItem().Parent.Id;
            }
            Close();
        }

        /// <summary>
        /// Makes sure the name ends in an extension of the chosen format. It first keeps the local
        /// document's extension if the format lists it, otherwise it adds the format's first
        /// extension. Example: with a format listing docx and doc, "report" becomes "report.doc"
        /// when the local extension is doc, and "report.docx" when it is anything else.
        /// "report.txt" becomes "report.txt.doc" or "report.txt.docx", because txt is not in the
        /// list.
        /// </summary>
        private void UploadingFile(string fileName, SavingFileFormat fileFormat)
        {
            var localFileExt = CommonFunctions.GetExtension();
            BoxFile existingBoxFile = null;
            // When CommonFunctions.GetExtension gives nothing, the typed name's own extension
            // becomes the local extension.
            if (string.IsNullOrEmpty(localFileExt))
            {
                localFileExt = CommonFunctions.GetFileExtension(fileName);
            }

            var localHasValidExt = fileFormat.Extensions.Any(ext => ext.Equals(localFileExt, StringComparison.InvariantCultureIgnoreCase));

            if (!fileFormat.Extensions.Any(ext => ext.Equals(CommonFunctions.GetFileExtension(fileName), StringComparison.InvariantCultureIgnoreCase)))
            {
                if (localHasValidExt)
                {
                    fileName = string.Format("{0}.{1}", fileName, localFileExt);
                }
                else
                {
                    fileName = string.Format("{0}.{1}", fileName, fileFormat.Extensions.FirstOrDefault());
                }
            }

            // A selected file counts as the target only if its name equals the final name,
            // ignoring case. With no file selected, the children of the last back-stack entry are
            // searched instead.
            if (filePicker.SelectedItems().Count > 0 && filePicker.SelectedItems()[0].Tag is BoxFile)
            {
                var file = filePicker.SelectedItems()[0].Tag as BoxFile;
                if (file.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    existingBoxFile = file;
                }
            }
            else
            {
                // SingleOrDefault throws if more than one child file has this name when case is
                // ignored.
                existingBoxFile = FilePickerViewManager.LastBackStackItem().ChildResources.SingleOrDefault(
                    resource => resource.Type == ResourceType.File && resource.Name.Equals(fileName, StringComparison.InvariantCultureIgnoreCase)) as BoxFile;
            }

            // A matching file receives a new version. This happens silently when it is the active
            // Box document, otherwise only after the overwrite prompt; if the user cancels, the
            // form stays open.
            if (existingBoxFile != null)
            {
                if (FileViewManager.ActiveDocumentIsBoxFile && FileViewManager.CurrentActiveBoxFile().Id.Equals(existingBoxFile.Id))
                {
                    QueueUploadAndClose(fileName, null, fileFormat, existingBoxFile, null);
                }
                else
                {
                    if (MessageService.ShowDialog(MessageBoxButtons.OKCancel, "SaveFilePickerFileExists", existingBoxFile.Name) == DialogResult.OK)
                    {
                        QueueUploadAndClose(fileName, null, fileFormat, existingBoxFile, null);
                    }
                }
            }
            else
            {
                // With no match, the file is uploaded as new into the Parent of the last
                // back-stack entry.
                QueueUploadAndClose(fileName, null, fileFormat, null, FilePickerViewManager.LastBackStackItem().Parent);
            }
        }

        /// <summary>
        /// The view manager is a shared service, so its handler is removed to keep later fetch
        /// results from reaching this closed form's controls; then the picker cleans up its own
        /// resources.
        /// </summary>
        private void FilePickerSaveForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            FilePickerViewManager.FolderFetchCompleted -= FilePickerViewManager_FolderFetchCompleted;
            filePicker.CleanUp();
        }

        #endregion Impl

        #region private helper

        /// <summary>
        /// The name box and the format combo reuse the label strings as accessible names, so
        /// assistive tools announce them the same way the labels read.
        /// </summary>
        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            saveButton.Text = CommonFunctions.GetString("SaveFilePickerSave");
            cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
            Text = CommonFunctions.GetString("SaveFilePickerTitle");
            fileNameLabel.Text = CommonFunctions.GetString("SaveFilePickerFileName");
            saveAsTypeLabel.Text = CommonFunctions.GetString("SaveFilePickerSaveAsTypeLabel");

            fileNameTextBox.AccessibleName = CommonFunctions.GetString("SaveFilePickerFileName");
            extensionsCombo.AccessibleName = CommonFunctions.GetString("SaveFilePickerSaveAsTypeLabel");
        }

        /// <summary>
        /// Resolved on each access, like the services above. It provides the active-document checks
        /// and takes the queued uploads.
        /// </summary>
        private static IFileViewManager FileViewManager => ServiceLocator.Instance.GetService<IFileViewManager>();

        /// <summary>
        /// Lays out the controls bottom-up from the lower-right corner with 10-pixel gaps: cancel,
        /// then save to its left, the format row above them, the name row above that, and the
        /// picker in the remaining space. At a 670x350 client area, cancel lands at (585, 317) and
        /// save at (500, 317).
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The combo and the name box start 20 pixels past the wider of the two labels. With a
            // label at X 3 and 35 wide, the combo sits at X 58 and is 605 wide, ending 7 pixels
            // short of the right edge.
            int sizeOfLabels = CommonFunctions.Max(fileNameLabel.Width, saveAsTypeLabel.Width);
            cancelButton.Location = new Point(ClientSize.Width - cancelButton.Width - 10, ClientSize.Height - cancelButton.Height - 10);
            saveButton.Location = new Point(cancelButton.Location.X - saveButton.Width - 10, cancelButton.Location.Y);
            saveAsTypeLabel.Location = new Point(saveAsTypeLabel.Location.X, saveButton.Location.Y - extensionsCombo.Height - 10);
            extensionsCombo.Location = new Point(saveAsTypeLabel.Location.X + sizeOfLabels + 20, saveAsTypeLabel.Location.Y);
            extensionsCombo.Size = new Size(ClientSize.Width - sizeOfLabels - 30, extensionsCombo.Height);
            fileNameLabel.Location = new Point(fileNameLabel.Location.X, saveAsTypeLabel.Location.Y - saveAsTypeLabel.Height - 10);
            fileNameTextBox.Location = new Point(extensionsCombo.Location.X, fileNameLabel.Location.Y);
            fileNameTextBox.Size = new Size(extensionsCombo.Width, fileNameTextBox.Height);
            filePicker.ResizeControl(ClientSize, (ClientSize.Height - fileNameTextBox.Location.Y) + 10);
            if (extensionsCombo.DataSource == null)
            {
                PopulateSupportedExtensions();
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Passes each format the user picks on to the picker.
        /// </summary>
        private void extensionsCombo_SelectedValueChanged(object sender, EventArgs e)
        {
            filePicker.FileFormat = (SavingFileFormat)extensionsCombo.SelectedItem;
        }

        /// <summary>
        /// Tab order goes from the picker (0) through the name box, the format combo, save and
        /// cancel in rising index order.
        /// </summary>
        private void SetControlTabOrder()
        {
            extensionsCombo.TabIndex = 0;
            filePicker.TabIndex = 0;
            fileNameTextBox.TabIndex = 10;
            fileNameLabel.TabIndex = 11;
            saveAsTypeLabel.TabIndex = 12;
            extensionsCombo.TabIndex = 14;
            saveButton.TabIndex = 15;
            cancelButton.TabIndex = 16;
        }

        #endregion private helper
    }
}
