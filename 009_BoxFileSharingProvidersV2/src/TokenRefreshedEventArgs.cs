/*
 * Event data carrying the OAuth session produced by a token refresh.
 */
using System;

namespace Box.FileSharing.Providers.V2
{
    public class TokenRefreshedEventArgs : EventArgs
    {
        public TokenRefreshedEventArgs(IOAuthSession token)
        {
            Token = token;
        }

        public IOAuthSession Token { get; private set; }
    }
}
