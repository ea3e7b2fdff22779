/*
 * Shows one upload as a row with the file name, a progress bar, a status line and one action link
 * whose text and handler change with the upload's state. It starts in the uploading state with a
 * cancel link. The canceled, failed and file-exists states turn the link into a retry, which
 * raises RetryUpload with the request and whether to upload as a new version. Progress events and
 * state changes all go through Ui, which drops updates after disposal and posts them to the UI
 * thread when needed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.OutLook_AddIn.Managers;

namespace Box.OutLook_AddIn.Controls
{
    /// <summary>
    /// One upload in an upload dialog: the file name, its progress and status, and the link that
    /// cancels it, retries it or uploads it as a new version. The managers call in from pool
    /// threads, so every change is marshalled to the UI thread.
    /// </summary>
    public class UploadProgressControl : UserControl
    {
        private Label nameLabel;
        private ProgressBar progressBar;
        private Label statusLabel;
        private LinkLabel actionLink;
        /// <summary>
        /// Handler for the current link text; each SetStatus replaces it, so a click runs whatever
        /// state was set last.
        /// </summary>
        private Action _action;

        public event EventHandler RetryUpload;

        protected UploadProgressControl(BoxUploadRequest request)
        {
            Request = request;
            InitializeComponent();
            nameLabel.Text = request.FileName;
            // The lambda reads _action at click time, so this one subscription follows every later
            // status.
            actionLink.LinkClicked += (s, e) => _action?.Invoke();
            if (request.Progress != null)
            {
                request.Progress.ProgressChangedHandler += Progress_ProgressChangedHandler;
            }
            SetStatus(string.Format(CommonFunctions.GetString("Uploading"), request.FileName), CommonFunctions.GetString("SettingsCancel"), CancelRequest);
        }

        public BoxUploadRequest Request { get; private set; }

        public void CancelUpload()
        {
            SetStatus(CommonFunctions.GetString("UploadCanceled"), CommonFunctions.GetString("RetryUpload"), () => OnRetryUpload(false));
        }

        public void UploadFailed(Exception ex)
        {
            SetStatus(CommonFunctions.GetString("UploadFailed"), CommonFunctions.GetString("RetryUpload"), () => OnRetryUpload(false));
        }

        /// <summary>
        /// A file of this name with other content is in the folder: offer to upload over it.
        /// </summary>
        public void UpdateWithNewVersionLink()
        {
            SetStatus(CommonFunctions.GetString("UploadFileExists"), CommonFunctions.GetString("UploadAsNewVersion"), () => OnRetryUpload(true));
        }

        protected void ShowSuccess(string status)
        {
            Ui(() => progressBar.Value = progressBar.Maximum);
            SetStatus(status, null, null);
        }

        private void CancelRequest()
        {
            Request.CancellationToken?.Cancel();
        }

        private void OnRetryUpload(bool asNewVersion)
        {
            RetryUpload?.Invoke(this, new RetryUploadEventArgs(Request, asNewVersion));
        }

        private void Progress_ProgressChangedHandler(object sender, ProgressChangedEventArgs e)
        {
            // Clamps to the bar's range; with a range of 0 to 100, a report of 130 shows 100 and
            // -5 shows 0, where assigning either directly would throw.
            Ui(() => progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, e.ProgressPercentage)));
        }

        private void SetStatus(string status, string action, Action onAction)
        {
            Ui(() =>
            {
                statusLabel.Text = status;
                actionLink.Text = action ?? string.Empty;
                // A null action hides the link, as in the success state.
                actionLink.Visible = action != null;
                _action = onAction;
            });
        }

        private void Ui(Action update)
        {
            // Updates that arrive after the control is disposed are dropped, since BeginInvoke on
            // a disposed control throws.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(update);
            }
            else
            {
                update();
            }
        }

        private void InitializeComponent()
        {
            this.nameLabel = new Label();
            this.progressBar = new ProgressBar();
            this.statusLabel = new Label();
            this.actionLink = new LinkLabel();
            this.SuspendLayout();
            this.nameLabel.AutoEllipsis = true;
            this.nameLabel.Location = new Point(5, 5);
            this.nameLabel.Size = new Size(360, 15);
            this.progressBar.Location = new Point(5, 22);
            this.progressBar.Size = new Size(360, 12);
            this.statusLabel.AutoEllipsis = true;
            this.statusLabel.Location = new Point(5, 38);
            this.statusLabel.Size = new Size(250, 15);
            this.actionLink.AutoSize = true;
            this.actionLink.Location = new Point(260, 38);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.actionLink);
            this.Size = new Size(370, 58);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
