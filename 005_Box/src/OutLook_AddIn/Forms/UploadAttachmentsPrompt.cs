/*
 * Asks whether to upload an attachment to Box while composing and records the answer on the
 * ComposeManager. The answer starts as "no", so closing without pressing a button counts as
 * declining; that includes the forced close on logout. Only the two buttons set
 * DefaultUploadChoiceSet from the "don't ask again" box. Each close calls the add-in's Subscribe,
 * and OnResize lays the form out around the question text and fixes its size.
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
    public partial class UploadAttachmentsPrompt : Form
    {
        private readonly ComposeManager _manager;

        public UploadAttachmentsPrompt(ComposeManager manager, string attachmentName)
        {
            InitializeComponent();
            
            InitializeResources(attachmentName);
            // Lays the form out once after the texts are set, so it is sized to the formatted
            // question before it is shown.
            OnResize(null);

            _manager = manager;

            noButton.Click += noButton_Click;
            yesButton.Click += yesButton_Click;
            
            // The "don't ask again" box starts checked, so pressing a button without touching it
            // sets DefaultUploadChoiceSet to true.
            DefaultCheckBox.Checked = true;

            FormClosing += UploadAttachmentsPrompt_FormClosing;

            LoginViewManager.UserLoggedOut += LoginViewManager_UserLoggedOut;
            // Default answer that stays in place until Yes is pressed.
            _manager.UploadAttachmentsToBox = false;
        }

        /// <summary>
        /// Closes the prompt when the user logs out; the answer stays "no" and
        /// DefaultUploadChoiceSet is not touched.
        /// </summary>
        void LoginViewManager_UserLoggedOut(object sender, System.EventArgs e)
        {
            Close();
        }

        private void InitializeResources(string attachmentName)
        {
            DefaultCheckBox.Text = CommonFunctions.GetString("DontAskAgainCheckBox");
            Text = CommonFunctions.GetString("AttachmentPromptTitle");
            questionLabel.Text = string.Format(CommonFunctions.GetString("AttachmentPromptMessage"), attachmentName);
            Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            settingsLink.Text = CommonFunctions.GetString("Settings");
            yesButton.Text = CommonFunctions.GetString("MessageBoxYes");
            noButton.Text = CommonFunctions.GetString("MessageBoxNo");
        }

        private void UploadAttachmentsPrompt_FormClosing(object sender, FormClosingEventArgs e)
        {
            Globals.ThisAddIn.Subscribe();
        }

        private void yesButton_Click(object sender, EventArgs e)
        {
            _manager.UploadAttachmentsToBox = true;
            _manager.DefaultUploadChoiceSet = DefaultCheckBox.Checked;
            Close();
        }

        private void noButton_Click(object sender, EventArgs e)
        {
            _manager.UploadAttachmentsToBox = false;
            _manager.DefaultUploadChoiceSet = DefaultCheckBox.Checked;
            Close();
        }

        private void settingsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the settings dialog; this handler does not close the prompt.
            ServiceLocator.Instance.GetService<SettingsViewManager>().ShowSettingsDialog();
        }
        
        #region Services

        private static ILoginViewManager LoginViewManager
        {
            get
            {
                return ServiceLocator.Instance.GetService<ILoginViewManager>();
            }
        }

        #endregion // Services

        /// <summary>
        /// The width is the widest of the question, the checkbox, the link, the two buttons
        /// together, and 400, plus 100. For example, widths 250, 150, 60 and 150 give 400 + 100 =
        /// 500. The checkbox and link are stacked under the question, and the height is the link's
        /// top plus 100. Minimum, maximum and current size are all set to the same value, so the
        /// user cannot resize the form. The buttons sit 10 px from the client area's bottom-right
        /// corner, with Yes to the left of No.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int width = CommonFunctions.Max(questionLabel.Width, DefaultCheckBox.Width, settingsLink.Width, (yesButton.Width + noButton.Width), 400) + 100;

            DefaultCheckBox.Location = CommonFunctions.PointBelow(questionLabel);
            this.settingsLink.Location = CommonFunctions.PointBelow(DefaultCheckBox);
            int height = settingsLink.Location.Y + 100;
            this.Size = new Size(width, height);
            this.MaximumSize = new Size(width, height);
            this.MinimumSize = new Size(width, height);

            this.noButton.Location = new Point(this.ClientSize.Width - noButton.Width - 10, this.ClientSize.Height - noButton.Height - 10);
            this.yesButton.Location = new Point(noButton.Location.X - yesButton.Width - 10, noButton.Location.Y);
        }
    }
}
