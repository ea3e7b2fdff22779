/*
 * Runs the OAuth authorization-code login for Box inside an embedded WebBrowser form. The
 * constructor makes a random state value, and Load opens the authorize page with it. Every
 * finished navigation is then checked against the redirect address. When the redirect arrives, the
 * form checks the returned state, hands the code to the login view manager or shows a generic
 * login error, and closes. A context menu offers only Back, and a key filter lets just a few
 * editing and closing shortcuts reach the browser.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    public class V2AuthenticationForm : Form
    {
        private const string REDIRECT_STRING = "https://www.box.com/";

        private IBoxV2 boxClient;
        private IMessageService messageService;
        /// <summary>
        /// Receives the authorization code once the redirect carries a matching state.
        /// </summary>
        private readonly ILoginViewManager _loginManager;
        /// <summary>
        /// Sent as the state parameter and compared with the one on the redirect, so a redirect
        /// this form did not start is rejected.
        /// </summary>
        private readonly string _stateString;

        // control constructor
        public V2AuthenticationForm(IBoxV2 boxClient, IMessageService messageService)
        {
            InitializeComponent();

            // a hacky way to solve the problem of login window remembering cookies between bad log in attempts
            WinINetUtils.EndBrowserSession();

            this.boxClient = boxClient;
            this.messageService = messageService;
            this._loginManager = ServiceLocator.Instance.GetService<ILoginViewManager>();
            _stateString = GetRandomString();
        }

        // function fired when the authorizationPage loaded a new address
        private void authorizationPage_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            Logging.LogDebug("authorizationPage_Navigated Enter");

            // check if we got a redirect url
            if (REDIRECT_STRING.Equals(e.Url.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
            {
                Logging.LogInfo("authorizationPage_Navigated Found redirect string");
                // prevent default navigation
                authorizationPage.Stop();

                if (StateParameterIsCorrect(e.Url))
                {
                    Logging.LogDebug("authorizationPage_Navigated Found state parameter");

                    // get the auth code from callback url
                    string code = GetUrlQueryString(e.Url, "code");
                    if (!string.IsNullOrEmpty(code))
                    {
                        Logging.LogDebug("authorizationPage_Navigated Authenticate With Code");
                        _loginManager.AuthenticateWithCode(code);
                    }
                    else
                    {
                        Logging.LogError("authorizationPage_Navigated Auth Code is null or empty");
                        messageService.ShowDialog(MessageBoxButtons.OK, "ErrorGenericLogin");
                    }
                }
                else
                {
                    Logging.LogError("authorizationPage_Navigated cannot find state parameter");
                    messageService.ShowDialog(MessageBoxButtons.OK, "ErrorGenericLogin");
                }

                Logging.LogDebug("authorizationPage_Navigated Closing form");
                // request successfuly handled - close the window
                Close();
            }

            Logging.LogDebug("authorizationPage_Navigated Exit");
        }

        private bool StateParameterIsCorrect(Uri url)
        {
            string state = GetUrlQueryString(url, "state");

            // A missing state fails the check, and so does a state hidden because the redirect
            // carries an error parameter; otherwise the match ignores case.
            return !string.IsNullOrEmpty(state) && state.Equals(_stateString, StringComparison.InvariantCultureIgnoreCase);
        }

        // function fired when the form with authorization page is loaded
        private void V2AuthenticationForm_Load(object sender, EventArgs e)
        {
            // The state is appended without encoding because it contains only hex digits.
            string authUrl = Constants.AuthorizeUrl + "?response_type=code"
                             + "&client_id=" + System.Web.HttpUtility.UrlEncode("YOUR_CLIENT_ID") + "&state=" + _stateString;
            authorizationPage.Navigate(new Uri(authUrl));
        }

        private void V2AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            authorizationPage.Stop();
        }

        // function fired when the form is closed - cleanup
        private void V2AuthenticationForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The browser is disposed here, after FormClosing has already stopped any pending
            // navigation.
            authorizationPage.Dispose();
        }

        private void ctlBackMenuItem_Click(object sender, EventArgs e)
        {
            authorizationPage.GoBack();
        }

        private string GetRandomString()
        {
            var bytes = Guid.NewGuid().ToByteArray();
            using (var provider = new SHA1CryptoServiceProvider())
            {
                // SHA-1 of the 16 GUID bytes gives 20 bytes, which BitConverter writes as pairs
                // joined by dashes; removing the dashes leaves 40 uppercase hex characters.
                return BitConverter.ToString(provider.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        private void authorizationPage_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Browser shortcuts are switched on only for Delete, Ctrl+C, Ctrl+V, Ctrl+X and
            // Alt+F4. Any other key turns them off before the browser handles it, so keys such as
            // Ctrl+P or F5 are not acted on as browser shortcuts.
            switch (e.KeyData)
            {
                case Keys.Delete:
                case Keys.Control | Keys.C:
                case Keys.Control | Keys.V:
                case Keys.Control | Keys.X:
                case Keys.Alt | Keys.F4:
                    ((WebBrowser)sender).WebBrowserShortcutsEnabled = true;
                    break;
                default:
                    ((WebBrowser)sender).WebBrowserShortcutsEnabled = false;
                    break;
            }
        }

        private string GetUrlQueryString(Uri callbackUrl, string key)
        {
            System.Collections.Specialized.NameValueCollection queryString = System.Web.HttpUtility.ParseQueryString(callbackUrl.Query);
            // Any error parameter makes every lookup return an empty string, so an error redirect
            // reads as having no state and no code; a key absent from the query returns null.
            return (queryString["error"] != null) ? String.Empty : queryString[key];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.authorizationPage = new System.Windows.Forms.WebBrowser();
            this.ctlAuthorizationPageMenu = new System.Windows.Forms.ContextMenuStrip(components);
            this.ctlBackMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ctlAuthorizationPageMenu.SuspendLayout();
            this.SuspendLayout();

            // webbrowser
            this.authorizationPage.ContextMenuStrip = ctlAuthorizationPageMenu;
            this.authorizationPage.IsWebBrowserContextMenuEnabled = false;
            this.authorizationPage.MinimumSize = new System.Drawing.Size(20, 20);
            this.authorizationPage.Size = new System.Drawing.Size(1000, 800);
            this.authorizationPage.Name = "authorizationPage";
            this.authorizationPage.Navigated += new WebBrowserNavigatedEventHandler(this.authorizationPage_Navigated);
            this.authorizationPage.PreviewKeyDown += new PreviewKeyDownEventHandler(this.authorizationPage_PreviewKeyDown);

            // contextmenu
            this.ctlAuthorizationPageMenu.Items.AddRange(new ToolStripItem[] { this.ctlBackMenuItem });
            this.ctlAuthorizationPageMenu.Name = "ctlAuthorizationPageMenu";

            // ctlBackMenuItem
            this.ctlBackMenuItem.Name = "ctlBackMenuItem";
            this.ctlBackMenuItem.Text = CommonFunctions.GetString("ContextBack");
            this.ctlBackMenuItem.Click += new System.EventHandler(this.ctlBackMenuItem_Click);

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.authorizationPage);
            this.Name = "V2AuthenticationForm";
            this.Text = CommonFunctions.GetString("LoginWindowTitle");
            this.HScroll = false;
            this.VScroll = false;
            this.Size = new System.Drawing.Size(1000, 800);
            this.Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormClosing += new FormClosingEventHandler(this.V2AuthenticationForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.V2AuthenticationForm_FormClosed);
            this.Load += new System.EventHandler(this.V2AuthenticationForm_Load);
            this.ctlAuthorizationPageMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private IContainer components;
        private WebBrowser authorizationPage;
        private ContextMenuStrip ctlAuthorizationPageMenu;
        private ToolStripMenuItem ctlBackMenuItem;
    }
}
