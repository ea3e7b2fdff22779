using System;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Utils;

namespace Box.OutLook_AddIn.Forms
{
    /// <summary>
    /// Modal "loading" window shown while shared links are fetched; the last fetch closes it from
    /// its pool thread through CloseWindow.
    /// </summary>
    public class LoadingIndicator : Form
    {
        private Label messageLabel;
        private bool _closeRequested;

        public LoadingIndicator()
        {
            InitializeComponent();
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            Text = CommonFunctions.GetString("AttachFromBoxDialogTitle");
            messageLabel.Text = CommonFunctions.GetString("SharingLinkLoading");
            // The last fetch may finish before the window is shown: it then closes as soon as it
            // appears.
            Shown += (s, e) => { if (_closeRequested) Close(); };
        }

        public void CloseWindow()
        {
            _closeRequested = true;
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(Close));
            }
        }

        private void InitializeComponent()
        {
            this.messageLabel = new Label();
            this.SuspendLayout();
            this.messageLabel.AutoSize = true;
            this.messageLabel.Location = new Point(20, 25);
            this.ClientSize = new Size(300, 70);
            this.Controls.Add(this.messageLabel);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "LoadingIndicator";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
