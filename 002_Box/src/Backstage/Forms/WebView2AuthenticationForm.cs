/*
 * Runs the same Box authorization-code login inside a WebView2 control, and falls back to the
 * older login window when WebView2 cannot be used. Load creates a WebView2 environment with its
 * own data folder. When initialization completes, the form opens the authorize page with a random
 * state, and each navigation start is checked for the redirect address. A redirect with the
 * matching state is cancelled, its code goes to the login view manager, and the form closes; a
 * wrong state shows an error and closes. A setup failure, or the user choosing the trouble link,
 * closes the form with ShowOldLoginDialog set.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using Microsoft.Web.WebView2.Core;

namespace Box.Backstage.Forms
{
    public class WebView2AuthenticationForm : Form
    {
        /// <summary>
        /// True after a WebView2 setup failure or the user's request to switch; it stays false for
        /// every other close.
        /// </summary>
        public bool ShowOldLoginDialog { get; private set; }

        private const string REDIRECT_STRING = "https://www.box.com/";

        private readonly ILoginViewManager _loginManager;
        private readonly string _stateString;
        private IMessageService messageService;

        private const string WebView2DataFolder = @"Box\Box for Office\WebView2";

        /// <summary>
        /// Keeps the browser profile under the local application data folder, as
        /// %LOCALAPPDATA%\Box\Box for Office\WebView2.
        /// </summary>
        private string WebView2DataFolderPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    WebView2DataFolder);
            }
        }

        public WebView2AuthenticationForm(IMessageService messageService)
        {
            InitializeComponent();
            this.messageService = messageService;

            _loginManager = ServiceLocator.Instance.GetService<ILoginViewManager>();
            _stateString = GetRandomString();
        }

        // Checks if url state parameter is present in the url passed and if the state is the expected one.
        // Returns true if expected state is found in the url passed, false if url does not contain a state
        // Throws StateMismatchException if url contains an unexpected state value
        private bool CheckStateParameter(Uri url)
        {
            // An error parameter on the redirect blanks this value, so such a redirect returns
            // false here rather than throwing.
            string state = GetUrlQueryString(url, "state");

            if (string.IsNullOrEmpty(state))
            {
                return false;
            }

            // Case is ignored, so a state echoed back in lowercase still matches the uppercase hex
            // value.
            if (!state.Equals(_stateString, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new StateMismatchException();
            }

            return true;
        }

        private void havingTroubleLink_Click(object sender, EventArgs e)
        {
            string appName = CommonFunctions.GetString("ApplicationName");
            // Only an explicit Yes switches; No or closing the dialog leaves the WebView2 page
            // open.
            if (messageService.ShowDialog(MessageBoxButtons.YesNo, "SwitchToOldLoginExperienceDlgMessage", appName) != DialogResult.Yes)
            {
                return;
            }

            CloseAndShowOldLoginDialog();
        }

        /// <summary>
        /// This handler is async void, so every exception is caught here; otherwise it would escape
        /// to the UI thread instead of triggering the fallback.
        /// </summary>
        private async void WebView2AuthenticationForm_Load(object sender, EventArgs e)
        {
            try
            {
                var options = new CoreWebView2EnvironmentOptions()
                {
                    AllowSingleSignOnUsingOSPrimaryAccount = CommonFunctions.IsAllowSSOUsingOSPrimaryAccountEnabled(),
                };
                // ConfigureAwait(true) resumes on the UI thread, which the WebView2 control and
                // the fallback Close need.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(userDataFolder: WebView2DataFolderPath, options: options).ConfigureAwait(true);
                await webview2.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "WebView2 Form load failed.");
                CloseAndShowOldLoginDialog();
            }
        }

        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // A failed initialization leaves no CoreWebView2 to navigate, so the form switches to
            // the old login instead.
            if(!e.IsSuccess)
            {
                Logging.LogError("WebView2 initialization failed.");
                CloseAndShowOldLoginDialog();
                return;
            }

            try
            {
                // Navigation starts only here, once CoreWebView2 exists; before initialization
                // completes that property is null.
                webview2.CoreWebView2.Settings.IsStatusBarEnabled = false;
                string authUrl = Constants.AuthorizeUrl + "?response_type=code"
                             + "&client_id=" + System.Web.HttpUtility.UrlEncode("YOUR_CLIENT_ID") + "&state=" + _stateString;
                webview2.CoreWebView2.Navigate(new Uri(authUrl).AbsoluteUri);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "WebView2 initialization failed.");
                CloseAndShowOldLoginDialog();
            }
        }

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                Uri redirect = new Uri(REDIRECT_STRING);
                Uri url = new Uri(e.Uri);

                // Comparing only scheme, host and path lets the query carrying code and state
                // vary, while other pages of the site pass through untouched.
                Logging.LogDebug("WebView_NavigationStarting Enter");

                // check if we got a redirect url
                if (REDIRECT_STRING.Equals(url.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
                {
                    // A redirect without a state is not treated as a login result: navigation is
                    // not cancelled and the form stays open, and this includes error redirects.
                    Logging.LogInfo("WebView_NavigationStarting Found redirect string");

                    // Login intercepted - prevent default navigation
                    if (CheckStateParameter(url))
                    {
                        Logging.LogDebug("authorizationPage_Navigated Found state parameter");

                        // get the auth code from callback url
                        string code = GetUrlQueryString(url, "code");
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

                        // Cancelling stops the browser from loading the redirect page, after the
                        // code has already been handed over.
                        e.Cancel = true;

                        Logging.LogDebug("WebView_NavigationStarting Closing form");
                        Close();
                    }
                }
            }
            catch (UriFormatException)
            {
                // An unparsable address is only logged, and the navigation goes ahead.
                Logging.LogError($"Invalid Uri: {e.Uri.ToString()}");
            }
            catch (StateMismatchException)
            {
                // A state different from ours is rejected outright: the navigation is cancelled, a
                // generic error is shown and the form closes.
                Logging.LogError("WebView_NavigationStarting state parameter mismatch.");
                e.Cancel = true;
                messageService.ShowDialog(MessageBoxButtons.OK, "ErrorGenericLogin");
                Close();
            }

            Logging.LogDebug("WebView_NavigationStarting Exit");
        }

        private void WebView2AuthenticationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            webview2.Stop();
        }

        private void WebView2AuthenticationForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            webview2.Dispose();
        }

        private string GetRandomString()
        {
            // Gives the same 40-character uppercase hex value as the older form: SHA-1 over a new
            // GUID's bytes, with the dashes removed.
            var bytes = Guid.NewGuid().ToByteArray();
            using (var provider = new SHA1CryptoServiceProvider())
            {
                return BitConverter.ToString(provider.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }

        private string GetUrlQueryString(Uri callbackUrl, string key)
        {
            System.Collections.Specialized.NameValueCollection queryString = System.Web.HttpUtility.ParseQueryString(callbackUrl.Query);
            // An error parameter blanks every lookup, so the state reads as empty and
            // CheckStateParameter returns false.
            return (queryString["error"] != null) ? String.Empty : queryString[key];
        }

        private void CloseAndShowOldLoginDialog()
        {
            ShowOldLoginDialog = true;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Used only as an internal signal from CheckStateParameter to the navigation handler.
        /// </summary>
        [Serializable]
        internal class StateMismatchException : Exception
        {
            public StateMismatchException()
            {
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.webview2 = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.havingTroubleLink = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();

            // webbrowser
            this.webview2.MinimumSize = new System.Drawing.Size(20, 20);
            this.webview2.Size = new System.Drawing.Size(1000, 800);
            this.webview2.Name = "authorizationPage";
            this.webview2.CoreWebView2InitializationCompleted += new EventHandler<CoreWebView2InitializationCompletedEventArgs>(this.WebView_CoreWebView2InitializationCompleted);
            this.webview2.NavigationStarting += new EventHandler<CoreWebView2NavigationStartingEventArgs>(this.WebView_NavigationStarting);
            this.webview2.Dock = DockStyle.Fill;

            // linklabel
            this.havingTroubleLink.Text = CommonFunctions.GetString("HavingTroubleLogginInLink");
            this.havingTroubleLink.Name = "HavingTroubleLogginInLink";
            this.havingTroubleLink.Size = new System.Drawing.Size(1100, 50);
            this.havingTroubleLink.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.havingTroubleLink.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.havingTroubleLink.Click += new System.EventHandler(this.havingTroubleLink_Click);
            this.havingTroubleLink.Padding = new System.Windows.Forms.Padding(10);

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.webview2);
            this.Controls.Add(this.havingTroubleLink);

            this.Name = "WebView2AuthenticationForm";
            this.Text = CommonFunctions.GetString("LoginWindowTitle");
            this.HScroll = false;
            this.VScroll = false;
            this.Size = new System.Drawing.Size(1000, 800);
            this.Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormClosing += new FormClosingEventHandler(this.WebView2AuthenticationForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(this.WebView2AuthenticationForm_FormClosed);
            this.Load += new System.EventHandler(this.WebView2AuthenticationForm_Load);

            this.ResumeLayout(false);
        }

        private IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 webview2;
        private LinkLabel havingTroubleLink;
    }
}
