/*
 * Shows a Windows Forms dialog where the user turns on a shared link and manages its URL, access
 * level, download permission and expiry, through an IShareViewManager fetched from a service
 * locator. The constructor builds the controls, loads localized text and renders once. It then
 * listens for link changes from the manager, which re-render the form, and for logout, which
 * closes it. Each render runs ResetVisibility, RefreshUiElements and then OnResize in that order,
 * because the layout measures only visible controls. User actions go to the manager, and several
 * are timed and reported through ReportUserAction, with exceptions rethrown after reporting.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;

namespace Box.Backstage.Forms
{
    public class ShareForm : Form
    {
        /// <summary>
        /// Starts false and is flipped by AdvancedLink. It gates the download checkbox and the
        /// expiry controls in ResetVisibility and the width and height sums in OnResize.
        /// </summary>
        private bool ShowAdvancedOptions { get; set; }
        /// <summary>
        /// Localized format string read once in InitializeResources. UpdateSharingDependentText
        /// passes it the expiry's short date as its single argument.
        /// </summary>
        private string YourLinkExpiresLabel { get; set; }
        public event EventHandler<UserActionEventArgs> UserAction;

        /// <summary>
        /// Lets OnShareLinkModified marshal UpdateUi onto the UI thread with Invoke.
        /// </summary>
        private delegate void UpdateUiDelegate();

        public ShareForm()
        {
            // Must run first, because InitializeResources and UpdateUi write to the controls
            // created here.
            InitializeComponent();
            // Text is loaded before the first UpdateUi because OnResize measures AutoSize
            // controls, and their widths depend on that text.
            InitializeResources();
            UpdateUi();
            // The handler is attached after the first UpdateUi, so filling and selecting the combo
            // box during construction does not reach HandlePermissionChange.
            this.AccessLevelComboBox.SelectedIndexChanged += new EventHandler(this.AccessLevelComboBox_SelectedIndexChanged);
            // These handlers are on long-lived services: the form takes them off when it closes.
            EventHandler linkModified = (s, e) => OnShareLinkModified(), loggedOut = (s, e) => this.Close();
            ShareViewManager.SharedLinkModified += linkModified;
            LoginViewManager.UserLoggedOut += loggedOut;
            this.FormClosed += (s, e) => { ShareViewManager.SharedLinkModified -= linkModified; LoginViewManager.UserLoggedOut -= loggedOut; };
        }

        private void AccessLevelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Passes the raw position. RefreshUiElements adds items in AllowedAccessLevels order,
            // so the position lines up with the manager's list.
            ShareViewManager.HandlePermissionChange(AccessLevelComboBox.SelectedIndex);
        }

        private void InitializeResources()
        {
            this.Icon = CommonFunctions.GetObject("share_from_box1") as Icon;
            this.Text = CommonFunctions.GetString("RibbonShareFromBox");
            this.YourLinkExpiresLabel = CommonFunctions.GetString("YourLinkExpiresLabel");
            this.Header.Text = CommonFunctions.GetString("RibbonSharedLinkDescription");
            this.ShareLinkHeader.Text = CommonFunctions.GetString("RibbonShareALink");
            this.EnableSharingLink.Text = CommonFunctions.GetString("RibbonEnableSharing");
            this.LinkUrlLabel.Text = CommonFunctions.GetString("RibbonLinkUrl");
            this.AccessLevelLabel.Text = CommonFunctions.GetString("RibbonAccessLevel");
            this.CopyLinkButton.Text = CommonFunctions.GetString("RibbonCopyLink");
            this.EmailLinkButton.Text = CommonFunctions.GetString("RibbonEmailLink");
            this.AdvancedLink.Text = CommonFunctions.GetString("ShowAdvancedFeaturesLabel");
            this.AllowDownloadingCheckBox.Text = CommonFunctions.GetString("CanDownloadLabel");
            this.SetExpirationLink.Text = CommonFunctions.GetString("SetLinkExpirationLabel");
            this.EditExpiryLink.Text = CommonFunctions.GetString("EditExpiryLabel");
            this.RemoveExpiryLink.Text = CommonFunctions.GetString("RemoveExpiryLabel");
            this.CloseButton.Text = CommonFunctions.GetString("Close");

            // Also called from RefreshUiElements, so the URL and expiry text follow later link
            // changes.
            UpdateSharingDependentText();
        }

        private void UpdateSharingDependentText()
        {
            this.LinkUrl.Text = IsShareLinkAvailable() ? ShareViewManager.SharedLink.Url : string.Empty;
            // The && short-circuits, so a null SharedLink is never dereferenced. With an expiry,
            // the date is formatted in the current culture's short form; with no link or no
            // expiry, the text is empty.
            this.ExpiryLabel.Text = IsShareLinkAvailable() && ShareViewManager.SharedLink.UnsharedAt.HasValue ? 
                                    string.Format(YourLinkExpiresLabel, ShareViewManager.SharedLink.UnsharedAt.Value.ToShortDateString()) : 
                                    string.Empty;
        }

        private void RefreshUiElements()
        {
            // Without a link, the combo box and checkbox keep their old state, but ResetVisibility
            // has already hidden them.
            if (IsShareLinkAvailable())
            {
                UpdateSharingDependentText();

                // Refresh Access Level 
                AccessLevelComboBox.Items.Clear();
                // Items are rebuilt on every refresh, so the list always matches the manager's
                // current allowed levels.
                foreach (var accessLevel in ShareViewManager.AllowedAccessLevels)
                {
                    this.AccessLevelComboBox.Items.Add(accessLevel.AccessLabel);
                }
                // Once the constructor has attached its handler, this assignment raises
                // SelectedIndexChanged. Setting Checked on the next line can likewise raise
                // CheckedChanged.
                AccessLevelComboBox.SelectedIndex = GetSelectedIndex();

                // Refresh Advanced Settings
                AllowDownloadingCheckBox.Checked = ShareViewManager.SharedLink.Permissions.CanDownload;
            }
        }

        /// <summary>
        /// Visibility must be set before layout, because OnResize uses Visible to choose which
        /// widths and rows count.
        /// </summary>
        private void UpdateUi()
        {
            ResetVisibility();
            RefreshUiElements();
            // Calls the layout directly with null args rather than waiting for a real resize.
            OnResize(null);
        }

        private void OnShareLinkModified()
        {
            // A link change can arrive while the form is being torn down, so no UI update is
            // attempted then.
            if (this.Disposing)
                return;

            // The manager may raise its event off the UI thread. Invoke blocks the caller until
            // UpdateUi has run on the form's thread.
            if (this.InvokeRequired)
                this.Invoke(new UpdateUiDelegate(this.UpdateUi));
            else
                this.UpdateUi();
        }

        /// <summary>
        /// Every condition starts with IsShareLinkAvailable(), so SharedLink is only read when it
        /// is non-null. The expiry row shows either SetExpirationLink (no UnsharedAt) or
        /// ExpiryLabel with its edit and remove links (UnsharedAt set), never both.
        /// </summary>
        private void ResetVisibility()
        {
            this.EnableSharingLink.Visible = !IsShareLinkAvailable();
            this.LinkUrlLabel.Visible = IsShareLinkAvailable();
            this.LinkUrl.Visible = IsShareLinkAvailable();
            this.AccessLevelLabel.Visible = IsShareLinkAvailable();
            this.AccessLevelComboBox.Visible = IsShareLinkAvailable();
            this.CopyLinkButton.Visible = IsShareLinkAvailable();
            this.EmailLinkButton.Visible = IsShareLinkAvailable();
            this.AdvancedLink.Visible = IsShareLinkAvailable();
            this.AllowDownloadingCheckBox.Visible = IsShareLinkAvailable() && ShowAdvancedOptions;
            this.SetExpirationLink.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && !ShareViewManager.SharedLink.UnsharedAt.HasValue;
            this.ExpiryLabel.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && ShareViewManager.SharedLink.UnsharedAt.HasValue;
            this.EditExpiryLink.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && ShareViewManager.SharedLink.UnsharedAt.HasValue;
            this.RemoveExpiryLink.Visible = IsShareLinkAvailable() && ShowAdvancedOptions && ShareViewManager.SharedLink.UnsharedAt.HasValue;
        }

        /// <summary>
        /// Lays out the form by hand: it stacks controls top to bottom with PointBelow and
        /// PointRightTo, then locks the form size to the content.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // Each vertical offset is twice the top margin plus the height. With designer sizes:
            // Close 2*4+23=31, ShareLinkHeader 2*4+24=32, Header 2*4+13=21, EnableSharingLink
            // 0+13=13, so verticalOffset is 97.
            int ActionButtonsOffset = 2 * CloseButton.Margin.Top + CloseButton.Height;
            int ShareLinkOffset = 2 * ShareLinkHeader.Margin.Top + ShareLinkHeader.Height;
            int HeaderOffset = 2 * Header.Margin.Top + Header.Height;
            int EnableLinkOffset = 2 * EnableSharingLink.Margin.Top + EnableSharingLink.Height;

            int verticalOffset = ActionButtonsOffset + ShareLinkOffset + HeaderOffset + EnableLinkOffset;
            // With designer values, 2*(11+4)+4 = 34 pixels of horizontal padding.
            int horizontalOffset = 2 * (ShareLinkHeader.Left + ShareLinkHeader.Margin.Left) + this.Margin.Right;

            if (IsShareLinkAvailable())
            {
                // A row's width runs from its left control's left edge to its right control's
                // right edge. With designer values: 125-12+55 = 168.
                int LinkUrlOffset = LinkUrl.Left - LinkUrlLabel.Left + LinkUrl.Width;
                int LinkDetailsOffset = AccessLevelComboBox.Left - AccessLevelLabel.Left + AccessLevelComboBox.Width;
                int LinkActionsOffset = EmailLinkButton.Left - CopyLinkButton.Left + EmailLinkButton.Width;
                int ExpiryActionOffset = RemoveExpiryLink.Left - EditExpiryLink.Left + RemoveExpiryLink.Width;

                // Hidden optional controls count as 0, so the advanced options widen the form only
                // when shown.
                int minWidthNeeded = CommonFunctions.Max(new int[] {
                    this.ShareLinkHeader.Width,
                    this.Header.Width,
                    LinkUrlOffset,
                    LinkDetailsOffset,
                    LinkActionsOffset,
                    AdvancedLink.Width,
                    this.AllowDownloadingCheckBox.Visible ? AllowDownloadingCheckBox.Width : 0,
                    this.SetExpirationLink.Visible ? SetExpirationLink.Width : 0,
                    this.ExpiryLabel.Visible ? ExpiryActionOffset : 0,
                    this.CloseButton.Width }) + horizontalOffset;

                // Order matters: each PointBelow or PointRightTo reads a position set just above
                // it in this pass, so the controls are placed top to bottom.
                Header.Location = CommonFunctions.PointBelow(ShareLinkHeader);
                this.LinkUrlLabel.Location = CommonFunctions.PointBelow(this.Header);
                this.LinkUrl.Location = CommonFunctions.PointRightTo(this.LinkUrlLabel);
                this.AccessLevelLabel.Height = this.AccessLevelComboBox.Height; // Ensures that the label is the same height as the combo box so it can be centered.
                this.AccessLevelLabel.Location = CommonFunctions.PointBelow(this.LinkUrlLabel);
                this.AccessLevelComboBox.Location = CommonFunctions.PointRightTo(this.AccessLevelLabel);
                this.CopyLinkButton.Location = CommonFunctions.PointBelow(this.AccessLevelLabel);
                this.EmailLinkButton.Location = CommonFunctions.PointRightTo(this.CopyLinkButton);
                this.AdvancedLink.Location = CommonFunctions.PointBelow(this.CopyLinkButton);
                // Positions are computed even for hidden controls, so the expiry row always sits
                // below the checkbox's slot.
                this.AllowDownloadingCheckBox.Location = CommonFunctions.PointBelow(this.AdvancedLink);
                // SetExpirationLink and ExpiryLabel share one spot, since ResetVisibility never
                // shows both at once.
                this.SetExpirationLink.Location = CommonFunctions.PointBelow(this.AllowDownloadingCheckBox);
                this.ExpiryLabel.Location = CommonFunctions.PointBelow(this.AllowDownloadingCheckBox);
                this.EditExpiryLink.Location = CommonFunctions.PointRightTo(this.ExpiryLabel);
                this.RemoveExpiryLink.Location = CommonFunctions.PointRightTo(this.EditExpiryLink);
                // Y of the lowest visible row's top edge. AdvancedLink is always visible in this
                // branch, so the result is at least its Y.
                var mostBelow = CommonFunctions.Max(new int[]
                    {
                        this.ExpiryLabel.Visible ? this.ExpiryLabel.Location.Y : 0,
                        this.SetExpirationLink.Visible ? this.SetExpirationLink.Location.Y : 0,
                        this.AllowDownloadingCheckBox.Visible ? this.AllowDownloadingCheckBox.Location.Y : 0,
                        this.AdvancedLink.Location.Y
                    });
                // Equal Size, MaximumSize and MinimumSize stop the user from resizing the form.
                this.Size = new Size(minWidthNeeded, mostBelow + verticalOffset);
                this.MaximumSize = new Size(minWidthNeeded, mostBelow + verticalOffset);
                this.MinimumSize = new Size(minWidthNeeded, mostBelow + verticalOffset);
                // Puts the button 10 pixels in from the bottom-right corner. With a 484x287 client
                // area and a 75x23 button, it lands at (399, 254).
                this.CloseButton.Location = new Point(this.ClientSize.Width - this.CloseButton.Width - 10, this.ClientSize.Height - this.CloseButton.Height - 10);
            }
            else
            {
                // Without a link, only the two headers, the enable link and the Close button take
                // part in the width.
                int minWidthNeeded = CommonFunctions.Max(new int[] { this.ShareLinkHeader.Width, this.Header.Width, this.EnableSharingLink.Width, this.CloseButton.Width }) + horizontalOffset;
                Header.Location = CommonFunctions.PointBelow(ShareLinkHeader);
                EnableSharingLink.Location = CommonFunctions.PointBelow(Header);
                int mostBelow = EnableSharingLink.Location.Y;
                this.Size = new Size(minWidthNeeded, mostBelow + verticalOffset);
                this.MaximumSize = new Size(minWidthNeeded, mostBelow + verticalOffset);
                this.MinimumSize = new Size(minWidthNeeded, mostBelow + verticalOffset);
                this.CloseButton.Location = new Point(this.ClientSize.Width - this.CloseButton.Width - 10, this.ClientSize.Height - this.CloseButton.Height - 10);
            }
        }

        /// <summary>
        /// Static because it reads only the manager. Almost every visibility and layout choice
        /// branches on it.
        /// </summary>
        private static bool IsShareLinkAvailable()
        {
            return ShareViewManager.SharedLink != null;
        }

        private void EnableSharingLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // While the manager is still fetching sharing info, a message dialog is shown instead
            // of starting generation.
            if (ShareViewManager.GettingSharedInfo)
            {
                MessageService.ShowDialog(MessageBoxButtons.OK, "SharingLinkLoading");
            }
            else
            {
                // Nothing is re-rendered here. The form updates when the manager raises
                // SharedLinkModified.
                ShareViewManager.GenerateSharedLink();
            }
        }

        private void LinkUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Timing pattern: report success or failure with elapsed milliseconds in finally,
            // while throw rethrows the original exception with its stack.
            var sw = Stopwatch.StartNew();
            string error = string.Empty;
            bool success = true;
            try
            {
                ShareViewManager.OpenSharedLink();
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                success = false;
                throw;
            }
            finally
            {
                ShareViewManager.ReportUserAction("URLSharedLinkButtonClicked", success, error, sw.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        ///  Gets the selected index from the current shared link.
        /// </summary>
        /// <returns>the index of the selected item.</returns>
        public int GetSelectedIndex()
        {
            var sl = ShareViewManager.SharedLink;
            // With no link it returns 0. A null EffectiveAccess is treated as open before mapping
            // to a position.
            return sl == null ? 0 : ShareViewManager.IndexForAccessLevel(sl.EffectiveAccess ?? BoxSharedLinkAccessType.open);
        }

        private void CopyLinkButton_Click(object sender, EventArgs e)
        {
            // Unlike the URL and email actions, copying is not timed or reported here.
            ShareViewManager.CopyLink();
        }

        private void EmailLinkButton_Click(object sender, EventArgs e)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string error = string.Empty;
            bool success = true;
            try
            {
                ShareViewManager.EmailShareLink(true);
            }
            catch (Exception ex)
            {
                success = false;
                error = ex.ToString();
                throw;
            }
            finally
            {
                ShareViewManager.ReportUserAction("EmailSharedLinkButtonClicked", success, error, sw.Elapsed.TotalMilliseconds);
            }
        }

        private void AdvancedLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Re-renders fully so the form grows or shrinks to show or hide the advanced rows.
            this.ShowAdvancedOptions = !this.ShowAdvancedOptions;
            UpdateUi();
        }

        private void AllowDownloadingCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Reports only when a permission change is attempted or fails, so there is no finally
            // block.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // This handler also fires when RefreshUiElements sets Checked. The comparison
                // stops a ChangePermission call when the box already matches the link. CanPreview
                // is copied from the current link, so only the download flag changes.
                if(this.AllowDownloadingCheckBox.Checked != ShareViewManager.SharedLink.Permissions.CanDownload)
                {
                    ShareViewManager.ChangePermission(new BoxPermission
                    {
                        CanDownload = this.AllowDownloadingCheckBox.Checked,
                        CanPreview = ShareViewManager.SharedLink.Permissions.CanPreview
                    });
                    ShareViewManager.ReportUserAction("AllowDownloadButtonClicked", true, string.Empty, sw.ElapsedMilliseconds);
                }
            }
            catch(Exception ex)
            {
                ShareViewManager.ReportUserAction("AllowDownloadButtonClicked", false, ex.ToString(), sw.ElapsedMilliseconds);
                throw;
            }
        }

        private void SetExpirationLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string error = string.Empty;
            bool success = true;
            try
            {
                // Same timing and report pattern as LinkUrl_LinkClicked, using whole milliseconds.
                ShareViewManager.ShowDatePicker();
            }
            catch(Exception ex)
            {
                success = false;
                error = ex.ToString();
                throw;
            }
            finally
            {
                ShareViewManager.ReportUserAction("SetExpirationButtonClicked", success, error, sw.ElapsedMilliseconds);
            }
        }

        private void EditExpiryLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the same picker as SetExpirationLink, shown when an expiry already exists, but
            // it is not timed or reported.
            ShareViewManager.ShowDatePicker();
        }

        private void RemoveExpiryLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShareViewManager.RemoveUnShareAt();
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            // Closing raises FormClosed, which detaches the handlers added in the constructor.
            this.Close();
        }

        /// <summary>
        /// Resolved from the locator on each access rather than cached, and static so static
        /// members such as IsShareLinkAvailable can use it.
        /// </summary>
        private static IShareViewManager ShareViewManager
        {
            get { return ServiceLocator.Instance.GetService<IShareViewManager>(); }
        }

        private static ILoginViewManager LoginViewManager
        {
            get { return ServiceLocator.Instance.GetService<ILoginViewManager>(); }
        }

        private static IMessageService MessageService
        {
            get { return ServiceLocator.Instance.GetService<IMessageService>(); }
        }

        #region Private Variables
        /// <summary>
        /// Container for designer components. Dispose releases it only when it is non-null.
        /// </summary>
        private IContainer components;
        private ReadOnlyTextBox Header;
        private LinkLabel EnableSharingLink;
        private Label LinkUrlLabel;
        private LinkLabel LinkUrl;
        private ReadOnlyTextBox ShareLinkHeader;
        private Label AccessLevelLabel;
        private ComboBox AccessLevelComboBox;
        private Button CopyLinkButton;
        private Button EmailLinkButton;
        private LinkLabel AdvancedLink;
        private CheckBox AllowDownloadingCheckBox;
        private LinkLabel SetExpirationLink;
        private Button CloseButton;
        private ReadOnlyTextBox ExpiryLabel;
        private LinkLabel EditExpiryLink;
        private LinkLabel RemoveExpiryLink;

        /// <summary>
        /// Only releases components here. Event handlers on the services are removed in FormClosed
        /// instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Designer positions and placeholder texts are only starting values. InitializeResources
        /// replaces the texts, and OnResize repositions controls on every UpdateUi.
        /// </summary>
        private void InitializeComponent()
        {
            this.Header = new ReadOnlyTextBox();
            this.EnableSharingLink = new System.Windows.Forms.LinkLabel();
            this.LinkUrlLabel = new System.Windows.Forms.Label();
            this.LinkUrl = new System.Windows.Forms.LinkLabel();
            this.ShareLinkHeader = new ReadOnlyTextBox();
            this.AccessLevelLabel = new System.Windows.Forms.Label();
            this.AccessLevelComboBox = new System.Windows.Forms.ComboBox();
            this.CopyLinkButton = new System.Windows.Forms.Button();
            this.EmailLinkButton = new System.Windows.Forms.Button();
            this.AdvancedLink = new System.Windows.Forms.LinkLabel();
            this.AllowDownloadingCheckBox = new System.Windows.Forms.CheckBox();
            this.SetExpirationLink = new System.Windows.Forms.LinkLabel();
            this.CloseButton = new System.Windows.Forms.Button();
            this.ExpiryLabel = new ReadOnlyTextBox();
            this.EditExpiryLink = new System.Windows.Forms.LinkLabel();
            this.RemoveExpiryLink = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // Header
            // 
            this.Header.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.Header.AutoSize = true;
            this.Header.Location = new System.Drawing.Point(12, 38);
            this.Header.Margin = new System.Windows.Forms.Padding(4);
            this.Header.MaximumSize = new System.Drawing.Size(400, 0);
            this.Header.Name = "Header";
            this.Header.Size = new System.Drawing.Size(35, 13);
            this.Header.TabIndex = 1;
            this.Header.Text = "label1";
            // 
            // EnableSharingLink
            // 
            this.EnableSharingLink.AutoSize = true;
            this.EnableSharingLink.Location = new System.Drawing.Point(12, 65);
            this.EnableSharingLink.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.EnableSharingLink.Name = "EnableSharingLink";
            this.EnableSharingLink.Size = new System.Drawing.Size(55, 13);
            this.EnableSharingLink.TabIndex = 2;
            this.EnableSharingLink.TabStop = true;
            this.EnableSharingLink.Text = "linkLabel1";
            this.EnableSharingLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.EnableSharingLink_LinkClicked);
            // 
            // LinkUrlLabel
            // 
            this.LinkUrlLabel.AutoSize = true;
            this.LinkUrlLabel.Location = new System.Drawing.Point(12, 65);
            this.LinkUrlLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.LinkUrlLabel.Name = "LinkUrlLabel";
            this.LinkUrlLabel.Size = new System.Drawing.Size(35, 13);
            this.LinkUrlLabel.TabIndex = 3;
            this.LinkUrlLabel.Text = "label1";
            // 
            // LinkUrl
            // 
            this.LinkUrl.AutoSize = true;
            this.LinkUrl.Location = new System.Drawing.Point(125, 65);
            this.LinkUrl.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.LinkUrl.Name = "LinkUrl";
            this.LinkUrl.Size = new System.Drawing.Size(55, 13);
            this.LinkUrl.TabIndex = 4;
            this.LinkUrl.TabStop = true;
            this.LinkUrl.Text = "linkLabel1";
            this.LinkUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkUrl_LinkClicked);
            // 
            // ShareLinkHeader
            // 
            this.ShareLinkHeader.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.ShareLinkHeader.AutoSize = true;
            this.ShareLinkHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ShareLinkHeader.Location = new System.Drawing.Point(11, 9);
            this.ShareLinkHeader.Margin = new System.Windows.Forms.Padding(4);
            this.ShareLinkHeader.Name = "ShareLinkHeader";
            this.ShareLinkHeader.Size = new System.Drawing.Size(60, 24);
            this.ShareLinkHeader.TabIndex = 0;
            this.ShareLinkHeader.Text = "label1";
            // 
            // AccessLevelLabel
            // 
            this.AccessLevelLabel.AutoSize = true;
            this.AccessLevelLabel.Location = new System.Drawing.Point(12, 95);
            this.AccessLevelLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AccessLevelLabel.Name = "AccessLevelLabel";
            this.AccessLevelLabel.Size = new System.Drawing.Size(35, 13);
            this.AccessLevelLabel.TabIndex = 5;
            this.AccessLevelLabel.Text = "label1";
            // 
            // AccessLevelComboBox
            // 
            this.AccessLevelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.AccessLevelComboBox.FormattingEnabled = true;
            this.AccessLevelComboBox.Location = new System.Drawing.Point(125, 93);
            this.AccessLevelComboBox.Margin = new System.Windows.Forms.Padding(4);
            this.AccessLevelComboBox.Name = "AccessLevelComboBox";
            this.AccessLevelComboBox.Size = new System.Drawing.Size(171, 21);
            this.AccessLevelComboBox.TabIndex = 6;
            // 
            // CopyLinkButton
            // 
            this.CopyLinkButton.AutoSize = true;
            this.CopyLinkButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CopyLinkButton.Location = new System.Drawing.Point(13, 131);
            this.CopyLinkButton.Margin = new System.Windows.Forms.Padding(4);
            this.CopyLinkButton.Name = "CopyLinkButton";
            this.CopyLinkButton.Size = new System.Drawing.Size(64, 23);
            this.CopyLinkButton.TabIndex = 7;
            this.CopyLinkButton.Text = "Copy Link";
            this.CopyLinkButton.UseVisualStyleBackColor = true;
            this.CopyLinkButton.Click += new System.EventHandler(this.CopyLinkButton_Click);
            // 
            // EmailLinkButton
            // 
            this.EmailLinkButton.AutoSize = true;
            this.EmailLinkButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.EmailLinkButton.Location = new System.Drawing.Point(125, 130);
            this.EmailLinkButton.Margin = new System.Windows.Forms.Padding(4);
            this.EmailLinkButton.Name = "EmailLinkButton";
            this.EmailLinkButton.Size = new System.Drawing.Size(65, 23);
            this.EmailLinkButton.TabIndex = 8;
            this.EmailLinkButton.Text = "Email Link";
            this.EmailLinkButton.UseVisualStyleBackColor = true;
            this.EmailLinkButton.Click += new System.EventHandler(this.EmailLinkButton_Click);
            // 
            // AdvancedLink
            // 
            this.AdvancedLink.AutoSize = true;
            this.AdvancedLink.Location = new System.Drawing.Point(13, 172);
            this.AdvancedLink.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AdvancedLink.Name = "AdvancedLink";
            this.AdvancedLink.Size = new System.Drawing.Size(55, 13);
            this.AdvancedLink.TabIndex = 9;
            this.AdvancedLink.TabStop = true;
            this.AdvancedLink.Text = "linkLabel1";
            this.AdvancedLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.AdvancedLink_LinkClicked);
            // 
            // AllowDownloadingCheckBox
            // 
            this.AllowDownloadingCheckBox.AutoSize = true;
            this.AllowDownloadingCheckBox.Location = new System.Drawing.Point(13, 206);
            this.AllowDownloadingCheckBox.Margin = new System.Windows.Forms.Padding(4);
            this.AllowDownloadingCheckBox.Name = "AllowDownloadingCheckBox";
            this.AllowDownloadingCheckBox.Size = new System.Drawing.Size(80, 17);
            this.AllowDownloadingCheckBox.TabIndex = 10;
            this.AllowDownloadingCheckBox.Text = "checkBox1";
            this.AllowDownloadingCheckBox.UseVisualStyleBackColor = true;
            this.AllowDownloadingCheckBox.CheckedChanged += new System.EventHandler(this.AllowDownloadingCheckBox_CheckedChanged);
            // 
            // SetExpirationLink
            // 
            this.SetExpirationLink.AutoSize = true;
            this.SetExpirationLink.Location = new System.Drawing.Point(13, 230);
            this.SetExpirationLink.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.SetExpirationLink.Name = "SetExpirationLink";
            this.SetExpirationLink.Size = new System.Drawing.Size(55, 13);
            this.SetExpirationLink.TabIndex = 11;
            this.SetExpirationLink.TabStop = true;
            this.SetExpirationLink.Text = "linkLabel1";
            this.SetExpirationLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SetExpirationLink_LinkClicked);
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CloseButton.Location = new System.Drawing.Point(397, 252);
            this.CloseButton.Margin = new System.Windows.Forms.Padding(4);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.TabIndex = 14;
            this.CloseButton.Text = "button1";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // ExpiryLabel
            // 
            this.ExpiryLabel.AccessibleRole = System.Windows.Forms.AccessibleRole.StaticText;
            this.ExpiryLabel.AutoSize = true;
            this.ExpiryLabel.Location = new System.Drawing.Point(13, 230);
            this.ExpiryLabel.Margin = new System.Windows.Forms.Padding(4);
            this.ExpiryLabel.Name = "ExpiryLabel";
            this.ExpiryLabel.Size = new System.Drawing.Size(35, 13);
            this.ExpiryLabel.TabIndex = 12;
            this.ExpiryLabel.Text = "label1";
            // 
            // EditExpiryLink
            // 
            this.EditExpiryLink.AutoSize = true;
            this.EditExpiryLink.Location = new System.Drawing.Point(179, 230);
            this.EditExpiryLink.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.EditExpiryLink.Name = "EditExpiryLink";
            this.EditExpiryLink.Size = new System.Drawing.Size(55, 13);
            this.EditExpiryLink.TabIndex = 13;
            this.EditExpiryLink.TabStop = true;
            this.EditExpiryLink.Text = "linkLabel1";
            this.EditExpiryLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.EditExpiryLink_LinkClicked);
            // 
            // RemoveExpiryLink
            // 
            this.RemoveExpiryLink.AutoSize = true;
            this.RemoveExpiryLink.Location = new System.Drawing.Point(240, 230);
            this.RemoveExpiryLink.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.RemoveExpiryLink.Name = "RemoveExpiryLink";
            this.RemoveExpiryLink.Size = new System.Drawing.Size(55, 13);
            this.RemoveExpiryLink.TabIndex = 14;
            this.RemoveExpiryLink.TabStop = true;
            this.RemoveExpiryLink.Text = "linkLabel1";
            this.RemoveExpiryLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.RemoveExpiryLink_LinkClicked);
            // 
            // ShareForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 287);
            this.Controls.Add(this.ShareLinkHeader);
            this.Controls.Add(this.Header);
            this.Controls.Add(this.EnableSharingLink);
            this.Controls.Add(this.LinkUrl);
            this.Controls.Add(this.LinkUrlLabel);
            this.Controls.Add(this.AccessLevelComboBox);
            this.Controls.Add(this.AccessLevelLabel);
            this.Controls.Add(this.CopyLinkButton);
            this.Controls.Add(this.EmailLinkButton);
            this.Controls.Add(this.AllowDownloadingCheckBox);
            this.Controls.Add(this.SetExpirationLink);
            this.Controls.Add(this.RemoveExpiryLink);
            this.Controls.Add(this.ExpiryLabel);
            this.Controls.Add(this.EditExpiryLink);
            this.Controls.Add(this.AdvancedLink);
            this.Controls.Add(this.CloseButton);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimumSize = new System.Drawing.Size(500, 325);
            this.Name = "ShareForm";
            this.Text = "ShareForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
