/*
 * Contract for signing in with an authorization code, signing out and exposing the signed-in user.
 */
using Box.FileSharing;

namespace Box.Backstage.Services
{
    public interface IAuthenticationService
    {
        void Authenticate(string authorizationCode);
        void Logout();
        BoxUser AuthenticatedUser { get; set; }
        bool IsAuthenticated();
    }
}
