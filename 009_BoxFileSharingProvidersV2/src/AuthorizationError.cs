/*
 * Holds an error code and text describing a failed authorization.
 */
namespace Box.FileSharing.Providers.V2
{
    public class AuthorizationError
    {
        public AuthorizationErrorCode Code { get; set; }
        public string Description { get; set; }
    }
}
