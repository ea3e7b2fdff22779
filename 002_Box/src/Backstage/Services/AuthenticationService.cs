using Box.FileSharing;
using Box.GlobalLibrary;
using System;
using System.Net;

namespace Box.Backstage.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private readonly IBoxV2 boxClient;
        private readonly IBoxClientService clientService;
        private readonly IDataStoreService dataStoreService;

        /// <summary>
        /// Gets or sets the authenticated user.
        /// </summary>
        ///
        /// <value>
        /// The authenticated user.
        /// </value>
        public BoxUser AuthenticatedUser
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the AuthenticationService class.
        /// </summary>
        ///
        /// <param name="boxClient">    The box client. </param>
        /// <param name="dataStoreService"> The data store service. </param>
        /// <param name="clientService"> The client service.</param>
        public AuthenticationService(IBoxV2 boxClient, IDataStoreService dataStoreService, IBoxClientService clientService)
        {
            this.boxClient = boxClient;
            this.dataStoreService = dataStoreService;
            this.clientService = clientService;
        }

        /// <summary>
        /// Authenticates using the given authorization code.
        /// </summary>
        ///
        /// <param name="authorizationCode">    The authorization code. </param>
        public void Authenticate(string authorizationCode)
        {
            Logging.LogDebug("Authenticate Enter");
            var response = boxClient.AuthorizeClient(authorizationCode);
            // An OK response without both an access token and a refresh token counts as a failed
            // exchange too.
            if (response.StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(response.ResponseObject.AccessToken) && !string.IsNullOrEmpty(response.ResponseObject.RefreshToken))
            {
                Logging.LogInfo("Authenticate got access token");
                try
                {
                    // Only BoxException is rethrown. Any other failure while loading the user is
                    // logged and swallowed, so Authenticate can return normally with
                    // AuthenticatedUser unset.
                    var userResponse = boxClient.GetUser();
                    AuthenticatedUser = userResponse.ResponseObject;
                    dataStoreService.LoadDataForUser(userResponse.ResponseObject, response.ResponseObject);
                }
                catch (BoxException ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName());
                }
            }
            else
            {
                Logging.LogError("Authenticate Could not exchange auth code for token pair.");
                // Every failed exchange is reported as Unauthorized, whatever status code the
                // server actually returned.
                throw new BoxException { StatusCode = HttpStatusCode.Unauthorized };
            }
            Logging.LogDebug("Authenticate Exit");
        }

        /// <summary>
        /// Logout current user.
        /// </summary>
        public void Logout()
        {
            // The user is cleared before the client logs out and the token is removed.
            AuthenticatedUser = null;
            clientService.Logout();
            dataStoreService.UnloadDataAndRemoveToken();
        }

        /// <summary>
        /// Query if this object is authenticated.
        /// </summary>
        ///
        /// <returns>   True if authenticated, false if not. </returns>
        public bool IsAuthenticated()
        {
            // Authentication state depends only on the stored session, not on AuthenticatedUser.
            return dataStoreService.AuthSession != null;
        }
    }
}
