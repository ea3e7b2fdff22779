namespace Box.FileSharing
{
    public interface IOAuthSession
    {
        string AccessToken { get; }
        string RefreshToken { get; }
    }

    /// <summary>
    /// The token pair the OAuth token endpoint returns.
    /// </summary>
    public class OAuthSession : IOAuthSession
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
