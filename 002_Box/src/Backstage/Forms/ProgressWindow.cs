/*
 * Shows progress for one upload or download and cancels the transfer whenever the window closes,
 * including after the transfer completes. The constructor subscribes to the progress reporter and
 * to the file view manager's completed and failed events, and each of those events closes the
 * window. Closing runs CancelFileTransfer, which unsubscribes everything and then cancels the
 * caller's token source. Progress callbacks may arrive on another thread and are marshalled to the
 * UI thread before the bar changes.
 */
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
    public class ProgressWindow : Form
    {
        #region Member and Constructor

        /// <summary>
        /// Supplied by the caller; this window only calls Cancel on it, when the form closes.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly IBoxProgress<int> _progress;

        #endregion Member and Constructor

        #region Designer Code

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar1;
        private Button CancelButton;
        private Label ActionLabel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.CancelButton = new System.Windows.Forms.Button();
            this.ActionLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // progressBar1
            //
            this.progressBar1.Location = new System.Drawing.Point(12, 33);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(437, 23);
            this.progressBar1.TabIndex = 0;
            //
            // CancelButton
            //
            this.CancelButton.Location = new System.Drawing.Point(374, 72);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(75, 23);
            this.CancelButton.TabIndex = 1;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            //
            // ActionLabel
            //
            this.ActionLabel.AutoSize = true;
            this.ActionLabel.Location = new System.Drawing.Point(12, 12);
            this.ActionLabel.Margin = new Padding(3, 0, 0, 0);
            this.ActionLabel.Name = "ActionLabel";
            this.ActionLabel.Size = new System.Drawing.Size(0, 13);
            this.ActionLabel.TabIndex = 2;
            //
            // ProgressWindow
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(462, 108);
            this.Controls.Add(this.ActionLabel);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.MaximizeBox = false;
            this.Name = "ProgressWindow";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer Code

        #region constructor

        public ProgressWindow(IBoxProgress<int> progress, CancellationTokenSource cancellationTokenSource, string fileName, bool isDownload = false)
        {
            InitializeComponent();
            InitializeResources(fileName, isDownload);
            _progress = progress;
            _cancellationTokenSource = cancellationTokenSource;
            // Every way of closing (the button, a completion or failure event, or the title bar)
            // passes through this handler, so cancellation and unsubscribing happen exactly when
            // the form goes away.
            FormClosing += CancelFileTransfer;
            _progress.ProgressChangedHandler += progress_changed;
            ServiceLocator.Instance.GetService<IFileViewManager>().DownloadFailed += ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<IFileViewManager>().FileTransferCompleted += ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<IFileViewManager>().UploadFailed += ProgressWindow_CloseWindow;
        }

        #endregion constructor

        #region Impl

        /// <summary>
        /// Disables only the button; closing through the title bar still cancels the transfer.
        /// </summary>
        public void DisableCancelButton()
        {
            CancelButton.Enabled = false;
        }

        private void InitializeResources(string fileName, bool isDownload)
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            Text = CommonFunctions.GetString("ProgressWindowTitle");
            CancelButton.Text = CommonFunctions.GetString("FilePickerCancel");

            // Chooses the download or upload wording and formats the file name into it.
            ActionLabel.Text = isDownload ? string.Format(CommonFunctions.GetString("Downloading"), fileName) : string.Format(CommonFunctions.GetString("Uploading"), fileName);
        }

        /// <summary>
        /// Shared by the completion, download-failure and upload-failure events, which can arrive
        /// off the UI thread, so Close runs through Invoke when needed.
        /// </summary>
        private void ProgressWindow_CloseWindow(object sender, EventArgs e)
        {
            if (!Disposing)
            {
                if (InvokeRequired)
                {
                    var d = new CloseFormDelegate(Close);
                    Invoke(d);
                }
                else
                {
                    Close();
                }
            }
        }

        private delegate void CloseFormDelegate();

        /// <summary>
        /// Unsubscribes before cancelling so that no further progress or completion events reach
        /// the closing form; it also removes itself from FormClosing.
        /// </summary>
        private void CancelFileTransfer(object sender, EventArgs e)
        {
            RemoveEventHandlers();
            _cancellationTokenSource.Cancel();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void RemoveEventHandlers()
        {
            FormClosing -= CancelFileTransfer;
            _progress.ProgressChangedHandler -= progress_changed;
            ServiceLocator.Instance.GetService<IFileViewManager>().DownloadFailed -= ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<IFileViewManager>().FileTransferCompleted -= ProgressWindow_CloseWindow;
            ServiceLocator.Instance.GetService<IFileViewManager>().UploadFailed -= ProgressWindow_CloseWindow;
        }

        /// <summary>
        /// Any exception raised while marshalling or updating is logged here instead of propagating
        /// back into the progress reporter.
        /// </summary>
        private void progress_changed(object sender, ProgressChangedEventArgs args)
        {
            int percentage = args.ProgressPercentage;
            try
            {
                if (!Disposing)
                {
                    if (progressBar1.InvokeRequired)
                    {
                        var d = new UpdateProgressDelegate(UpdateProgressBar);
                        Invoke(d, new object[] { percentage });
                    }
                    else
                    {
                        UpdateProgressBar(percentage);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        private delegate void UpdateProgressDelegate(int percentage);

        private void UpdateProgressBar(int percentage)
        {
            try
            {
                // Out-of-range values are ignored, not clamped: with the default range of 0 to
                // 100, a report of 120 leaves the bar where it was.
                if (percentage >= progressBar1.Minimum && percentage <= progressBar1.Maximum)
                {
                    progressBar1.Value = percentage;
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        #endregion Impl
    }
}
