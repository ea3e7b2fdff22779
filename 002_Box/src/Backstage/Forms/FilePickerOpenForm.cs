/*
 * Hosts a FilePickerControl in a resizable dialog where the user browses folders and picks one
 * file to open. Choosing a file, with the Open button or a double click, queues its download
 * through the file view service, may store the last viewed folder, sets an OK result and closes.
 * Choosing a folder with Open navigates into it instead. Every close runs the picker's cleanup
 * from the FormClosing handler.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

using Box.Backstage.Controls;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;

namespace Box.Backstage.Forms
{
    public class FilePickerOpenForm : Form
    {
        #region Constants

        private delegate void UpdateUIDelegate();

        #endregion

        #region Fields

        private IContainer components;
        private Button openButton;
        private Button cancelButton;
        private FilePickerControl filePicker;

        #endregion

        #region Constructors

        public FilePickerOpenForm()
        {
            InitializeComponent();
            InitializeResources();
            // Lays out the buttons and the picker once at the designer size, because no resize
            // event has happened yet.
            OnResize(null);

            // Form closing is called when the form is being closed but before the Close event
            FormClosing += OpenFilePicker_FormClosing;

            // The Open button starts disabled in the designer and is enabled only while the picker
            // has at least one selected item.
            filePicker.SelectionChanged += filePicker_SelectionChanged;
            filePicker.FileDoubleClicked += filePicker_FileDoubleClicked;
        }

        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
            openButton.Text = CommonFunctions.GetString("FilePickerOpen");
            cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
            Text = CommonFunctions.GetString("OpenFilePickerTitle");
        }

        #endregion

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // With the designer's 670-by-341 client and 75-by-23 buttons, Cancel lands at (585,
            // 308) and Open 10 pixels to its left at (500, 308).
            cancelButton.Location = new Point(ClientSize.Width - cancelButton.Width - 10,
                                              ClientSize.Height - cancelButton.Height - 10);
            openButton.Location = new Point(cancelButton.Location.X - openButton.Width - 10, cancelButton.Location.Y);
            // The second argument is the strip kept below the picker for the buttons: 341 − 308 +
            // 10 = 43 at the designer size.
            filePicker.ResizeControl(ClientSize, ClientSize.Height - openButton.Location.Y + 10);
        }

        private void OpenButton_Click(object sender, EventArgs e)
        {
            // Only the first selected item is used; its Tag is tested for BoxFolder and BoxFile,
            // and a tag of any other type does nothing.
            if (filePicker.SelectedItems().Count > 0)
            {
                object selectedObj = filePicker.SelectedItems()[0].Tag;

                // if folder then navigate to it
                if (selectedObj is BoxFolder)
                {
                    filePicker.OpenFileFolder_Click(sender, e);
                }
                    // if file, queue its download and close file picker dialog
                else if (selectedObj is BoxFile)
                {
                    QueueDownloadAndClose(selectedObj as BoxFile);
                }
            }
        }

        /// <summary>
        /// Unlike Open, a double click never navigates here: a double-clicked folder does nothing
        /// in this handler.
        /// </summary>
        private void filePicker_FileDoubleClicked(object sender, EventArgs e)
        {
            // if file, queue its download and close file picker dialog
            if (filePicker.SelectedItems().Count > 0)
            {
                object selectedObj = filePicker.SelectedItems()[0].Tag;
                if (selectedObj is BoxFile)
                {
                    QueueDownloadAndClose(selectedObj as BoxFile);
                }
                // we don't want to navigate into a folder here: keep the openOrCancel file picker open, as user might be browsing for a location to save a file to
            }
        }

        private void QueueDownloadAndClose(BoxFile resource)
        {
            // The file is handed to the file view service's download queue with both extra
            // arguments null.
            FileViewManager.QueueDownload(resource, null, null);
            // The result is set before Close so the caller of ShowDialog sees OK.
            DialogResult = DialogResult.OK;

            // if in root state, save LastViewedFolder before exiting
            if (PickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder)
            {
                PickerViewManager.LastViewedFolderId = PickerViewManager.LastBackStackItem().Parent.Id;
            }

            Close();
        }

        private void filePicker_SelectionChanged(object sender, EventArgs e)
        {
            openButton.Enabled = filePicker.SelectedItems().Count > 0;
        }

        #region Form Management

        /// <summary>
        ///   Handles when the file picker form is closing.
        /// </summary>
        private void OpenFilePicker_FormClosing(object sender, FormClosingEventArgs e)
        {
            // call filepicker cleanup
            filePicker.CleanUp();
        }

        /// <summary>
        /// Cancel only closes: nothing is queued and LastViewedFolderId is not updated, but
        /// FormClosing still runs the picker's cleanup.
        /// </summary>
        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Both service properties are resolved from ServiceLocator on every access and are not
        /// cached in a field.
        /// </summary>
        private IFilePickerViewManager PickerViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFilePickerViewManager>(); }
        }

        private IFileViewManager FileViewManager
        {
            get { return ServiceLocator.Instance.GetService<IFileViewManager>(); }
        }

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///   Required method for Designer support - do not modify
        ///   the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof (FilePickerOpenForm));
            openButton = new Button();
            cancelButton = new Button();
            filePicker = new FilePickerControl(false, true, false);
            SuspendLayout();
            // openButton
            openButton.Enabled = false;
            openButton.FlatStyle = FlatStyle.Flat;
            openButton.Location = new Point(491, 302);
            openButton.Name = "ButtonOpen";
            openButton.Size = new Size(75, 23);
            openButton.TabIndex = 1;
            openButton.UseVisualStyleBackColor = true;
            openButton.Click += OpenButton_Click;
            // cancelButton
            cancelButton.FlatStyle = FlatStyle.Flat;
            cancelButton.Location = new Point(583, 302);
            cancelButton.Name = "ButtonCancel";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 2;
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += ButtonCancel_Click;
            // filePicker
            filePicker.Location = new Point(0, 0);
            filePicker.Name = "filePicker";
            filePicker.Size = new Size(670, 341);
            filePicker.TabIndex = 0;
            // FilePickerOpenForm
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(670, 341);
            Controls.Add(cancelButton);
            Controls.Add(openButton);
            Controls.Add(filePicker);
            MinimumSize = new Size(686, 380);
            Name = "FilePickerOpenForm";
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
        }

        #endregion
    }
}
