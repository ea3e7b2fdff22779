using System;
using Box.FileSharing;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Sign-in state of the user and the sign-in and sign-out actions.
    /// </summary>
    public interface ILoginViewManager
    {
        event EventHandler UserLoggedIn;

        event EventHandler UserLoggedOut;

        string EnterpriseId { get; }

        void FetchUser();

        bool UserIsAuthenticated();

        BoxUser AuthenticatedUser();

        bool IsEnterpriseUser();

        void Login();

        void Logout();

        void AuthenticateWithCode(string authCode);
    }
}
