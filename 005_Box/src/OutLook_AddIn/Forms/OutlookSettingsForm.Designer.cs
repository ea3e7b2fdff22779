namespace Box.OutLook_AddIn.Forms
{
    partial class OutlookSettingsForm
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
            this.cancelButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.userGroupBox = new System.Windows.Forms.GroupBox();
            this.signOut_button = new System.Windows.Forms.Button();
            this.loginLabel = new System.Windows.Forms.Label();
            this.nameLabel = new System.Windows.Forms.Label();
            this.userPictureBox = new System.Windows.Forms.PictureBox();
            this.versionLabel = new System.Windows.Forms.Label();
            this.helpGroupBox = new System.Windows.Forms.GroupBox();
            this.browseHelpLink = new System.Windows.Forms.LinkLabel();
            this.contactSupportLink = new System.Windows.Forms.LinkLabel();
            this.grpUseBoxWhenAttaching = new System.Windows.Forms.GroupBox();
            this.radioUseBoxWhenAttaching_Never = new System.Windows.Forms.RadioButton();
            this.radioUseBoxWhenAttaching_Ask = new System.Windows.Forms.RadioButton();
            this.radioUseBoxWhenAttaching_Always = new System.Windows.Forms.RadioButton();
            this.userGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.userPictureBox)).BeginInit();
            this.helpGroupBox.SuspendLayout();
            this.grpUseBoxWhenAttaching.SuspendLayout();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(258, 317);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 0;
            this.cancelButton.Text = "button1";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(177, 317);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 1;
            this.saveButton.Text = "button1";
            this.saveButton.UseVisualStyleBackColor = true;
            // 
            // userGroupBox
            // 
            this.userGroupBox.Controls.Add(this.signOut_button);
            this.userGroupBox.Controls.Add(this.loginLabel);
            this.userGroupBox.Controls.Add(this.nameLabel);
            this.userGroupBox.Controls.Add(this.userPictureBox);
            this.userGroupBox.Location = new System.Drawing.Point(6, 9);
            this.userGroupBox.Name = "userGroupBox";
            this.userGroupBox.Size = new System.Drawing.Size(327, 98);
            this.userGroupBox.TabIndex = 2;
            this.userGroupBox.TabStop = false;
            this.userGroupBox.Text = "groupBox1";
            // 
            // signOut_button
            // 
            this.signOut_button.AutoSize = true;
            this.signOut_button.Location = new System.Drawing.Point(231, 69);
            this.signOut_button.Name = "signOut_button";
            this.signOut_button.Size = new System.Drawing.Size(75, 23);
            this.signOut_button.TabIndex = 3;
            this.signOut_button.Text = "button1";
            this.signOut_button.UseVisualStyleBackColor = true;
            // 
            // loginLabel
            // 
            this.loginLabel.AutoSize = true;
            this.loginLabel.Location = new System.Drawing.Point(54, 50);
            this.loginLabel.Name = "loginLabel";
            this.loginLabel.Size = new System.Drawing.Size(35, 13);
            this.loginLabel.TabIndex = 2;
            this.loginLabel.Text = "label1";
            // 
            // nameLabel
            // 
            this.nameLabel.AutoSize = true;
            this.nameLabel.Location = new System.Drawing.Point(54, 29);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Size = new System.Drawing.Size(35, 13);
            this.nameLabel.TabIndex = 1;
            this.nameLabel.Text = "label1";
            // 
            // userPictureBox
            // 
            this.userPictureBox.ErrorImage = global::Box.OutLook_AddIn.Properties.Resources.options_account_icon;
            this.userPictureBox.InitialImage = global::Box.OutLook_AddIn.Properties.Resources.options_account_icon;
            this.userPictureBox.Location = new System.Drawing.Point(6, 25);
            this.userPictureBox.Name = "userPictureBox";
            this.userPictureBox.Size = new System.Drawing.Size(40, 40);
            this.userPictureBox.TabIndex = 0;
            this.userPictureBox.TabStop = false;
            // 
            // versionLabel
            // 
            this.versionLabel.AutoSize = true;
            this.versionLabel.Location = new System.Drawing.Point(9, 301);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(35, 13);
            this.versionLabel.Text = "label1";
            // 
            // helpGroupBox
            // 
            this.helpGroupBox.Controls.Add(this.browseHelpLink);
            this.helpGroupBox.Controls.Add(this.contactSupportLink);
            this.helpGroupBox.Location = new System.Drawing.Point(6, 216);
            this.helpGroupBox.Name = "helpGroupBox";
            this.helpGroupBox.Size = new System.Drawing.Size(324, 72);
            this.helpGroupBox.TabIndex = 6;
            this.helpGroupBox.TabStop = false;
            this.helpGroupBox.Text = "groupBox1";
            // 
            // browseHelpLink
            // 
            this.browseHelpLink.AutoSize = true;
            this.browseHelpLink.Location = new System.Drawing.Point(7, 53);
            this.browseHelpLink.Name = "browseHelpLink";
            this.browseHelpLink.Size = new System.Drawing.Size(55, 13);
            this.browseHelpLink.TabIndex = 1;
            this.browseHelpLink.TabStop = true;
            this.browseHelpLink.Text = "linkLabel1";
            // 
            // contactSupportLink
            // 
            this.contactSupportLink.AutoSize = true;
            this.contactSupportLink.Location = new System.Drawing.Point(7, 28);
            this.contactSupportLink.Name = "contactSupportLink";
            this.contactSupportLink.Size = new System.Drawing.Size(55, 13);
            this.contactSupportLink.TabIndex = 0;
            this.contactSupportLink.TabStop = true;
            this.contactSupportLink.Text = "linkLabel1";
            // 
            // grpUseBoxWhenAttaching
            // 
            this.grpUseBoxWhenAttaching.Controls.Add(this.radioUseBoxWhenAttaching_Never);
            this.grpUseBoxWhenAttaching.Controls.Add(this.radioUseBoxWhenAttaching_Ask);
            this.grpUseBoxWhenAttaching.Controls.Add(this.radioUseBoxWhenAttaching_Always);
            this.grpUseBoxWhenAttaching.Location = new System.Drawing.Point(6, 114);
            this.grpUseBoxWhenAttaching.Name = "grpUseBoxWhenAttaching";
            this.grpUseBoxWhenAttaching.Size = new System.Drawing.Size(327, 96);
            this.grpUseBoxWhenAttaching.TabIndex = 5;
            this.grpUseBoxWhenAttaching.TabStop = false;
            this.grpUseBoxWhenAttaching.Text = "groupBox1";
            // 
            // radioUseBoxWhenAttaching_Never
            // 
            this.radioUseBoxWhenAttaching_Never.AutoSize = true;
            this.radioUseBoxWhenAttaching_Never.Location = new System.Drawing.Point(6, 68);
            this.radioUseBoxWhenAttaching_Never.Name = "radioUseBoxWhenAttaching_Never";
            this.radioUseBoxWhenAttaching_Never.Size = new System.Drawing.Size(85, 17);
            this.radioUseBoxWhenAttaching_Never.TabIndex = 2;
            this.radioUseBoxWhenAttaching_Never.TabStop = true;
            this.radioUseBoxWhenAttaching_Never.Text = "radioButton3";
            this.radioUseBoxWhenAttaching_Never.UseVisualStyleBackColor = true;
            // 
            // radioUseBoxWhenAttaching_Ask
            // 
            this.radioUseBoxWhenAttaching_Ask.AutoSize = true;
            this.radioUseBoxWhenAttaching_Ask.Location = new System.Drawing.Point(6, 44);
            this.radioUseBoxWhenAttaching_Ask.Name = "radioUseBoxWhenAttaching_Ask";
            this.radioUseBoxWhenAttaching_Ask.Size = new System.Drawing.Size(85, 17);
            this.radioUseBoxWhenAttaching_Ask.TabIndex = 1;
            this.radioUseBoxWhenAttaching_Ask.TabStop = true;
            this.radioUseBoxWhenAttaching_Ask.Text = "radioButton2";
            this.radioUseBoxWhenAttaching_Ask.UseVisualStyleBackColor = true;
            // 
            // radioUseBoxWhenAttaching_Always
            // 
            this.radioUseBoxWhenAttaching_Always.AutoSize = true;
            this.radioUseBoxWhenAttaching_Always.Location = new System.Drawing.Point(7, 20);
            this.radioUseBoxWhenAttaching_Always.Name = "radioUseBoxWhenAttaching_Always";
            this.radioUseBoxWhenAttaching_Always.Size = new System.Drawing.Size(85, 17);
            this.radioUseBoxWhenAttaching_Always.TabIndex = 0;
            this.radioUseBoxWhenAttaching_Always.TabStop = true;
            this.radioUseBoxWhenAttaching_Always.Text = "radioButton1";
            this.radioUseBoxWhenAttaching_Always.UseVisualStyleBackColor = true;
            // 
            // OutlookSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(341, 352);
            this.Controls.Add(this.grpUseBoxWhenAttaching);
            this.Controls.Add(this.helpGroupBox);
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.userGroupBox);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.MaximumSize = new System.Drawing.Size(357, 590);
            this.MinimumSize = new System.Drawing.Size(357, 390);
            this.Name = "OutlookSettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "OutlookSettingsForm";
            this.userGroupBox.ResumeLayout(false);
            this.userGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.userPictureBox)).EndInit();
            this.helpGroupBox.ResumeLayout(false);
            this.helpGroupBox.PerformLayout();
            this.grpUseBoxWhenAttaching.ResumeLayout(false);
            this.grpUseBoxWhenAttaching.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.GroupBox userGroupBox;
        private System.Windows.Forms.PictureBox userPictureBox;
        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.Label loginLabel;
        private System.Windows.Forms.Button signOut_button;
        private System.Windows.Forms.Label versionLabel;
        private System.Windows.Forms.GroupBox helpGroupBox;
        private System.Windows.Forms.LinkLabel contactSupportLink;
        private System.Windows.Forms.LinkLabel browseHelpLink;
        private System.Windows.Forms.GroupBox grpUseBoxWhenAttaching;
        private System.Windows.Forms.RadioButton radioUseBoxWhenAttaching_Never;
        private System.Windows.Forms.RadioButton radioUseBoxWhenAttaching_Ask;
        private System.Windows.Forms.RadioButton radioUseBoxWhenAttaching_Always;
    }
}
