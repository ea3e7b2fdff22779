/*
 * Manages sign-in for the add-in: it shows a login dialog, exchanges an authorization code,
 * fetches the current user and signs out. The signed-in user is kept in the shared authentication
 * service, so every user query here reads from that service. Session changes reported by the data
 * store service become UserLoggedIn or UserLoggedOut events, after the cached user has been
 * refreshed or cleared. Logout always unloads stored data and raises UserLoggedOut. A 401 while
 * fetching the user, or any BoxException during code exchange, leads to Logout.
 */
namespace Box.Backstage.Managers
{
    using System;
    using System.Net;
    using Backstage.Forms;
    using Backstage.Managers;
    using Backstage.Services;
    using Backstage.Utils;
    using Box.FileSharing;
    using Box.GlobalLibrary;
    using CalvaVan.Reporter;
    using CalvaVan.Reporter.Metrics;

    public class LoginViewManager : ILoginViewManager
    {
        private readonly IAuthenticationService authenticationService;
        private readonly IBoxClientService clientService;
        private readonly IBoxV2 boxClient;
        private readonly IDataStoreService dataStoreService;
        private readonly IMessageService messageService;
        private readonly IMetricsService metricsService;
        private readonly Component component;

        public event EventHandler UserLoggedIn;

        public event EventHandler UserLoggedOut;

        /// <summary>
        /// Returns an empty string rather than null when no user is signed in or the user has no
        /// enterprise.
        /// </summary>
        public string EnterpriseId
        {
            get
            {
                BoxUser user = this.AuthenticatedUser();
                if (user == null || !this.IsEnterpriseUser() || user.Enterprise == null)
                {
                    return string.Empty;
                }

                return user.Enterprise.Id;
            }
        }

        public LoginViewManager(
            IBoxV2 boxClient,
            IDataStoreService dataStoreService,
            IAuthenticationService authenticationService,
            IBoxClientService clientService,
            IMessageService messageService,
            IMetricsService metricsService,
            Component component)
        {
            this.boxClient = boxClient;
            this.dataStoreService = dataStoreService;
            this.authenticationService = authenticationService;
            this.clientService = clientService;
            this.messageService = messageService;
            this.metricsService = metricsService;
            this.component = component;
            // Hooks session changes so that sign-ins and sign-outs made elsewhere are mirrored
            // here as login and logout events.
            dataStoreService.SessionChanged += this.DataStoreService_UserDataChanged;
        }

        private void DataStoreService_UserDataChanged(object sender, EventArgs e)
        {
            EventHandler eventHandler;
            // The direction comes from the service's current authentication state, not from the
            // event arguments.
            if (!this.UserIsAuthenticated())
            {
                Logging.LogInfo("User signed-out in a different app");
                // Clearing the cached user first means listeners of UserLoggedOut see no user.
                authenticationService.AuthenticatedUser = null;
                eventHandler = this.UserLoggedOut;
            }
            else
            {
                Logging.LogInfo("User signed-in in a different app");
                // The user is refreshed before UserLoggedIn fires, so listeners can read the new
                // user.
                this.FetchUser();
                eventHandler = this.UserLoggedIn;
            }

            CommonFunctions.FireEvent(this, eventHandler);
        }

        /// <summary>
        /// Replaces the cached user only when the response carries a user object; an empty response
        /// keeps the previous one. A 401 BoxException signs the user out; other failures are logged
        /// and swallowed, leaving state unchanged.
        /// </summary>
        public void FetchUser()
        {
            try
            {
                IBoxResponse<BoxUser> getUserResponse = this.clientService.GetUser();
                if (getUserResponse.ResponseObject != null)
                {
                    authenticationService.AuthenticatedUser = getUserResponse.ResponseObject;
                }
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    this.Logout();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
        }

        public bool UserIsAuthenticated()
        {
            return authenticationService.IsAuthenticated();
        }

        /// <summary>
        /// May be null before any user has been fetched or after a sign-out clears it.
        /// </summary>
        public BoxUser AuthenticatedUser()
        {
            return authenticationService.AuthenticatedUser;
        }

        /// <summary>
        /// Indicates whether the currently authenticated user is enterprise user or not.
        /// </summary>
        /// <returns>True if the currently authenticated user is enterprise user</returns>
        public bool IsEnterpriseUser()
        {
            BoxUser user = this.AuthenticatedUser();
            return user != null && user.Enterprise != null;
        }

        public void Login()
        {
            // The WebView2 dialog is tried only when CommonFunctions.IsWebView2Enabled and
            // WebView2Checker.Available are both true; otherwise the old dialog opens directly.
            bool isWebView2Enabled = CommonFunctions.IsWebView2Enabled() && WebView2Checker.Available;
            bool isOldDialog = !isWebView2Enabled;

            if (isWebView2Enabled)
            {
                Logging.LogDebug("Show WebView2 login dialog");
                try
                {
                    using (var form = new WebView2AuthenticationForm(messageService))
                    {
                        form.ShowDialog();
                        // ShowOldLoginDialog is read after the WebView2 dialog closes, and it
                        // decides whether the old dialog opens next.
                        isOldDialog = form.ShowOldLoginDialog;
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "WebView2AuthenticationForm creation failed");
                    // Any failure creating or showing the WebView2 form falls back to the old
                    // dialog, so the user still gets a login prompt.
                    isOldDialog = true;
                }
            }

            if(isOldDialog)
            {
                Logging.LogDebug("Show old login dialog");
                using (var form = new V2AuthenticationForm(boxClient, messageService))
                {
                    form.ShowDialog();
                }
            }

            // The metric records the dialog that was finally used. For example, if WebView2 is
            // available but the form throws, isOldDialog becomes true and the IE11 flow is
            // reported.
            SendLoginFlowMetric(isOldDialog);
        }

        public void Logout()
        {
            Logging.LogDebug("Log out user");

            // We always clean up the user data, regardless of any exceptions from the revoke token.
            // We could possibly run into un-authorized errors which is why we clean up the data as well
            try
            {
                // Remote logout is skipped when no session is authenticated, so a repeated Logout
                // makes no client call.
                if (this.authenticationService.IsAuthenticated())
                {
                    this.clientService.Logout();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            finally
            {
                dataStoreService.UnloadDataAndRemoveToken();
                // Fires on every Logout call, even when nobody was signed in.
                CommonFunctions.FireEvent(this, this.UserLoggedOut);
            }
        }

        public void AuthenticateWithCode(string authCode)
        {
            Logging.LogDebug("AuthenticateWithCode Enter");

            if (string.IsNullOrEmpty(authCode))
            {
                // This check sits outside the try, so the ArgumentNullException reaches the caller
                // instead of being logged.
                throw new ArgumentNullException("authCode", "authcode should be non-null and non-empty");
            }

            try
            {
                Logging.LogInfo("AuthenticateWithCode authenticate");
                authenticationService.Authenticate(authCode);
                Logging.LogInfo("AuthenticateWithCode fire loggedin event");
                // Fires only if Authenticate returns without throwing.
                CommonFunctions.FireEvent(this, this.UserLoggedIn);
            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                Logging.LogError("AuthenticateWithCode failed. Logout.");
                // A Box API failure during code exchange clears stored data through Logout, which
                // raises UserLoggedOut. Other exceptions are only logged, and no event fires.
                this.Logout();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }

            Logging.LogDebug("AuthenticateWithCode Exit");
        }

        private void SendLoginFlowMetric(bool oldDialog)
        {
            var loginMetric = new LoginFlowMetric(component)
            {
                LoginFlow = oldDialog ? CalvaVan.Reporter.LoginFlow.IE11 : CalvaVan.Reporter.LoginFlow.WebView2
            };

            if (!oldDialog)
            {
                // The WebView2 version is attached only for the WebView2 flow; the IE11 metric
                // carries no details.
                loginMetric.Details = WebView2Checker.Version;
            }

            // Runs once per Login call, after all dialogs have closed.
            metricsService.RecordSingleMetricAsync(loginMetric);
        }
    }
}
