/*
 * Progress dialog that stacks one upload progress control per request in a scrolling panel.
 * Controls are added as uploads start and removed from any thread as they end; removing the last
 * one closes the dialog. A close with no result or Cancel while uploads are pending asks for
 * confirmation. Declining keeps the window open, and accepting cancels all uploads. Every close
 * that goes ahead calls Subscribe on the add-in.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Box.Backstage.Forms;
using Box.Backstage.Utils;
using Box.OutLook_AddIn.Controls;
using Box.OutLook_AddIn.Managers;

namespace Box.OutLook_AddIn.Forms {
    public class ComposeUploadDialog : Form {
        private delegate void ShowWindowDelegate();
        private delegate void UpdateUiDelegate(ComposeUploadProgressControl uploadControl);

        private readonly ComposeManager _composeManager;

        private IContainer components;
        private Panel uploadPanel;

        public ComposeUploadDialog(ComposeManager manager) {
            InitializeComponent();
            InitializeResources();
            _composeManager = manager;
            FormClosing += ComposeUploadAttachmentForm_FormClosing;
        }

        public ComposeUploadProgressControl AddNewUploadControl(BoxUploadRequest request) {
            var control = new ComposeUploadProgressControl(request);
            uploadPanel.Controls.Add(control);
            // Top docking stacks the controls vertically inside the auto-scrolling panel.
            control.Dock = DockStyle.Top;
            return control;
        }

        /// <summary>
        /// Can be called from any thread: the removal is marshaled with Invoke, and it is skipped
        /// once the form is disposing or disposed.
        /// </summary>
        public void RemoveProgressControl(ComposeUploadProgressControl uploadControl) {
            if (!Disposing && !IsDisposed) {
                if (uploadPanel.InvokeRequired) {
                    UpdateUiDelegate d = RemoveControl;
                    Invoke(d, uploadControl);
                }
                else {
                    RemoveControl(uploadControl);
                }
            }
        }

        /// <summary>
        /// Skipped while disposing or hidden; otherwise runs on the UI thread.
        /// </summary>
        public void InvokeShowInForeground() {
            if (!Disposing && Visible) {
                if (InvokeRequired) {
                    ShowWindowDelegate d = ShowInForeGround;
                    Invoke(d);
                }
                else {
                    ShowInForeGround();
                }
            }
        }

        /// <summary>
        /// Restores a minimized window before activating it; TopMost then keeps it above other
        /// windows.
        /// </summary>
        private void ShowInForeGround() {
            if(WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            TopMost = true;
        }

        /// <summary>
        /// Removing the last control closes the dialog with DialogResult still None, so the closing
        /// handler runs its pending-upload check.
        /// </summary>
        private void RemoveControl(ComposeUploadProgressControl uploadControl) {
            uploadPanel.Controls.Remove(uploadControl);
            if (uploadPanel.Controls.Count == 0) {
                Close();
            }
        }

        private void ComposeUploadAttachmentForm_FormClosing(object sender, FormClosingEventArgs e) {
            // None or Cancel covers a close by the user or by removal of the last control; any
            // other result skips the prompt.
            if (DialogResult == DialogResult.None || DialogResult == DialogResult.Cancel) {
                if (_composeManager.ContainsPendingUploads()) {
                    BoxMessageBox msgBox = new BoxMessageBox{ Buttons = MessageBoxButtons.OKCancel };
                    var msgBoxResult = msgBox.ShowDialogWithInvoke("CancelConfirmationMessage");

                    if (msgBoxResult == DialogResult.Cancel) {
                        // Cancelling the close also skips Subscribe, which runs only when the
                        // window really closes.
                        e.Cancel = true;
                    }
                    else {
                        _composeManager.CancelAllUploads();
                        Globals.ThisAddIn.Subscribe();
                    }
                }
                else {
                    Globals.ThisAddIn.Subscribe();
                }
            }
            else {
                Globals.ThisAddIn.Subscribe();
            }
        }

        private void InitializeResources() {
            Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
            this.Text = CommonFunctions.GetString("UploadingToBoxDialogTitle");
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.uploadPanel = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // uploadPanel
            // 
            this.uploadPanel.AutoScroll = true;
            this.uploadPanel.Location = new System.Drawing.Point(2, 2);
            this.uploadPanel.Name = "uploadPanel";
            this.uploadPanel.Size = new System.Drawing.Size(390, 261);
            this.uploadPanel.TabIndex = 0;
            // 
            // ComposeUploadDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(389, 261);
            this.Controls.Add(this.uploadPanel);
            this.MaximumSize = new System.Drawing.Size(405, 300);
            this.MinimumSize = new System.Drawing.Size(405, 300);
            this.Name = "ComposeUploadDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        #endregion
    }
}
