/*
 * Tracks the signed-in user and runs sign-in and sign-out. The authentication service holds the
 * current user. The data store's SessionChanged event, logged as a sign-in or sign-out in another
 * app, makes this manager refetch or clear that user and raise UserLoggedIn or UserLoggedOut.
 * Login tries a WebView2 dialog, falls back to the older dialog and records which flow was used,
 * and AuthenticateWithCode completes sign-in from a code. Logout always clears local data and
 * raises UserLoggedOut.
 */
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;
using System;
using System.Net;
using System.Threading;
using Box.Backstage.Forms;

namespace Box.Backstage.Managers
{
    public class LoginViewManager : ILoginViewManager
    {
        private readonly IAuthenticationService authenticationService;
        private readonly IBoxClientService clientService;
        private readonly IBoxV2 boxClient;
        private readonly IDataStoreService dataStoreService;
        private readonly IMessageService messageService;
        private readonly IMetricsService metricsService;
        private readonly Component component;
        private ManualResetEvent FetchUserEndEvent;

        /// <summary>
        /// Empty string when there is no user or the user has no enterprise; otherwise the
        /// enterprise's Id.
        /// </summary>
        public string EnterpriseId
        {
            get
            {
                BoxUser authenticatedUser = AuthenticatedUser();
                if (authenticatedUser == null || !IsEnterpriseUser() || authenticatedUser.Enterprise == null)
                    return string.Empty;

                return authenticatedUser.Enterprise.Id;
            }
        }

        public event EventHandler UserLoggedIn;

        public event EventHandler UserLoggedOut;

        public LoginViewManager(IBoxV2 boxClient,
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

            // Keeps the cached user in step with session changes reported by the data store.
            dataStoreService.SessionChanged += DataStoreService_UserDataChanged;
        }

        /// <summary>
        /// Decides from the authentication service's current state, not from the event args. When
        /// unauthenticated, it clears the cached user and raises UserLoggedOut. When authenticated,
        /// it fetches the user synchronously before raising UserLoggedIn, so handlers see the new
        /// user if the fetch succeeded.
        /// </summary>
        private void DataStoreService_UserDataChanged(object sender, EventArgs e)
        {
            EventHandler evt;
            
            if (!UserIsAuthenticated())
            {
                Logging.LogInfo("User signed-out in a different app");
                this.authenticationService.AuthenticatedUser = null;
                evt = this.UserLoggedOut;
            }
            else
            {
                Logging.LogInfo("User signed-in in a different app");
                FetchUser();
                evt = this.UserLoggedIn;
            }
           
            CommonFunctions.FireEvent(this, evt);
        }

        /// <summary>
        /// Replaces the cached user only when the response carries one; a null object keeps the
        /// previous user. Unauthorized logs out, which raises UserLoggedOut, and other failures are
        /// only logged.
        /// </summary>
        public void FetchUser()
        {
            try
            {
                IBoxResponse<BoxUser> response = clientService.GetUser();

                if (response.ResponseObject != null)
                {
                    this.authenticationService.AuthenticatedUser = response.ResponseObject;
                }
            } catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logging.LogError("User is not authorized. Logout.");
                    Logout();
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

        public BoxUser AuthenticatedUser()
        {
            return authenticationService.AuthenticatedUser;
        }

        public bool IsEnterpriseUser()
        {
            BoxUser user = AuthenticatedUser();
            return user != null && user.Enterprise != null;
        }

        /// <summary>
        /// WebView2 is tried only when it is enabled and available. The old dialog is shown if
        /// WebView2 is not tried, if its form sets ShowOldLoginDialog, or if creating or showing
        /// that form throws. The metric records the last dialog shown, so a fallback counts as the
        /// embedded-browser flow.
        /// </summary>
        public void Login()
        {
            var shouldTryWebView2 = CommonFunctions.IsWebView2Enabled() && WebView2Checker.Available;
            var showDialog = !shouldTryWebView2;

            if (shouldTryWebView2)
            {
                Logging.LogDebug("Show WebView2 login dialog");
                try
                {
                    using (WebView2AuthenticationForm form = new WebView2AuthenticationForm(this.messageService))
                    {
                        form.ShowDialog();
                        showDialog = form.ShowOldLoginDialog;
                    }
                }
                catch (Exception e)
                {
                    Logging.LogException(e, "WebView2AuthenticationForm creation failed");
                    showDialog = true;
                }
            }

            if (showDialog)
            {
                Logging.LogDebug("Show old login dialog");
                using (V2AuthenticationForm form = new V2AuthenticationForm(this.boxClient, messageService))
                {
                    form.ShowDialog();
                }
            }

            SendLoginFlowMetric(showDialog);
        }

        /// <summary>
        /// The server-side logout runs only for an authenticated session, and a failure there is
        /// only logged. The finally block always removes local data and the token and raises
        /// UserLoggedOut, even when no one was signed in.
        /// </summary>
        public void Logout()
        {
            Logging.LogDebug("Log out user");
            try
            {
                if (authenticationService.IsAuthenticated())
                {
                    clientService.Logout();
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }
            finally
            {
                dataStoreService.UnloadDataAndRemoveToken();
                CommonFunctions.FireEvent(this, UserLoggedOut);
            }
        }

        /// <summary>
        /// A null or empty code throws before the try block, so the caller receives that exception.
        /// A BoxException from authentication logs the user out. Any other exception is only
        /// logged, and UserLoggedIn is not raised.
        /// </summary>
        public void AuthenticateWithCode(string authCode)
        {
            Logging.LogDebug("AuthenticateWithCode Enter");
            if (String.IsNullOrEmpty(authCode))
            {
                throw new ArgumentNullException("authCode", "authcode should be non-null and non-empty");
            }

            try
            {
                Logging.LogInfo("AuthenticateWithCode authenticate");
                this.authenticationService.Authenticate(authCode);

                Logging.LogInfo("AuthenticateWithCode fire loggedin event");
                CommonFunctions.FireEvent(this, UserLoggedIn);

            }
            catch (BoxException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                Logging.LogError("AuthenticateWithCode failed. Logout.");
                Logout();
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
            }

            Logging.LogDebug("AuthenticateWithCode Exit");
        }

        /// <summary>
        /// oldDialog true maps to EmbeddedBrowserControl and false maps to WebView2; only the
        /// WebView2 flow puts the WebView2 version in Details.
        /// </summary>
        private void SendLoginFlowMetric(bool oldDialog)
        {
            var loginFlowMetric = new LoginFlowMetric(component);
            loginFlowMetric.LoginFlow = oldDialog ? LoginFlow.EmbeddedBrowserControl : LoginFlow.WebView2;
            if (!oldDialog)
            {
                loginFlowMetric.Details = WebView2Checker.Version;
            }
            
            metricsService.RecordSingleMetricAsync(loginFlowMetric);
        }
    }
}
