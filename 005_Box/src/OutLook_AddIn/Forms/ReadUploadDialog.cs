/*
 * Modal dialog that lists one progress control per upload while attachments of a read email are
 * saved to Box. Callers add controls through AddNewUploadControl, which switches to the UI thread
 * when needed, and remove them with RemoveProgressControl. Closing while uploads are pending asks
 * for confirmation before the read manager cancels them. Every close that goes ahead calls the
 * add-in's Subscribe.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.OutLook_AddIn.Controls;
using Box.OutLook_AddIn.Managers;

namespace Box.OutLook_AddIn.Forms
{
    public partial class ReadUploadDialog : Form
    {
        /// <summary>
        /// Raised by OnUserAction with this dialog as sender; when no handler is attached, nothing
        /// happens.
        /// </summary>
        public EventHandler<UserActionEventArgs> UserAction;
        
        private readonly ReadEmailViewManager _readManager;
        private readonly int _attachmentCount;

        public ReadUploadDialog(ReadEmailViewManager manager, int attachmentCount)
        {
            // Set before InitializeResources because the title is formatted with this count.
            _attachmentCount = attachmentCount;
            InitializeComponent();

            InitializeResources();
        
            _readManager = manager;
            // Lets the panel scroll once the stacked progress controls exceed its height.
            uploadPanel.AutoScroll = true;

            this.FormClosing += ReadEmailUploadAttachmentForm_FormClosing;
        }

        private void OnUserAction(object sender, UserActionEventArgs e)
        {
            OnUserAction(e);
        }

        private void OnUserAction(UserActionEventArgs e)
        {
            var handler = UserAction;
            if (handler != null)
                handler(this, e);
        }

        private void ReadEmailUploadAttachmentForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A modal form closed through its close box gets DialogResult.Cancel; only in that
            // case, and only with uploads still pending, is the user asked.
            if (DialogResult == DialogResult.Cancel && _readManager.ContainsPendingUploads())
            {
                var cancelMessage = new BoxMessageBox {Buttons = MessageBoxButtons.OKCancel};
                var answer = cancelMessage.ShowDialogWithInvoke("CancelConfirmationMessage");
                
                if (answer == DialogResult.Cancel)
                {
                    // Keeps the dialog open and leaves the uploads running; Subscribe is not
                    // called on this path.
                    e.Cancel = true;
                }
                else
                {
                    _readManager.CancelAllUploads();
                    Globals.ThisAddIn.Subscribe();
                }
            }
            else
            {
                Globals.ThisAddIn.Subscribe();
            }
        }

        /// <summary>
        /// Returns null when the form is disposing or not visible, so callers must handle a missing
        /// control. Invoke blocks until the lambda has run, so progressControl is assigned before
        /// it is returned.
        /// </summary>
        public ReadUploadProgressControl AddNewUploadControl(BoxUploadRequest request)
        {
            ReadUploadProgressControl progressControl = null;
            if (!Disposing && Visible)
            {
                if (InvokeRequired)
                {
                    Invoke((UpdateUiDelegata) (() =>
                                                   {
                                                       progressControl = new ReadUploadProgressControl(request, this);
                                                       uploadPanel.Controls.Add(progressControl);
                                                       progressControl.Dock = DockStyle.Top;
                                                   }));

                }
                else
                {

                    progressControl = new ReadUploadProgressControl(request, this);
                    uploadPanel.Controls.Add(progressControl);
                    progressControl.Dock = DockStyle.Top;
                       
                }
            }

            return progressControl;
        }

        public void RemoveProgressControl(ReadUploadProgressControl progressControl)
        {
            uploadPanel.Controls.Remove(progressControl);
        }

        public void ShowUploadDialog()
        {
            ShowDialog();
        }

        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            // The localized title is formatted with the attachment count passed to the
            // constructor.
            Text = string.Format(CommonFunctions.GetString("SavingToBoxDialogTitle"), _attachmentCount);
        }


        private delegate void UpdateUiDelegata();
    }
}
