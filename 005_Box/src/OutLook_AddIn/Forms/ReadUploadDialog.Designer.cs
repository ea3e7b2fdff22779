namespace Box.OutLook_AddIn.Forms
{
    partial class ReadUploadDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.uploadPanel = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // uploadPanel
            // 
            this.uploadPanel.Location = new System.Drawing.Point(2, 2);
            this.uploadPanel.Name = "uploadPanel";
            this.uploadPanel.Size = new System.Drawing.Size(402, 256);
            this.uploadPanel.TabIndex = 0;
            // 
            // ReadUploadDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(404, 259);
            this.Controls.Add(this.uploadPanel);
            this.MaximumSize = new System.Drawing.Size(420, 298);
            this.MinimumSize = new System.Drawing.Size(420, 298);
            this.Name = "ReadUploadDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Panel uploadPanel;
    }
}
