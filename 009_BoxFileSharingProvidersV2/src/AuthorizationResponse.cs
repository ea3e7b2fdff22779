/*
 * Extends Response with the authorization code received and any error details.
 */
namespace Box.FileSharing.Providers.V2
{
    public class AuthorizationResponse : Response
    {
        public string AuthorizationCode { get; set; }
        public AuthorizationError Error { get; set; }
    }
}
