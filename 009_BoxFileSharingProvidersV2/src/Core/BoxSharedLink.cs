using System;

namespace Box.FileSharing
{
    /// <summary>
    /// Shared link access levels; a member's name is the access value the service reads and writes.
    /// </summary>
    public enum BoxSharedLinkAccessType
    {
        open,
        company,
        collaborators,
        @default,
        notset
    }

    public class BoxSharedLink
    {
        public string Url { get; set; }
        public BoxSharedLinkAccessType? Access { get; set; }
        public BoxSharedLinkAccessType? EffectiveAccess { get; set; }
        public DateTime? UnsharedAt { get; set; }
        public BoxPermission Permissions { get; set; }
    }

    public class BoxPermission
    {
        public bool CanDownload { get; set; }
        public bool CanPreview { get; set; }
    }

    /// <summary>
    /// The shared link a file or folder should get; Access is the access value's name.
    /// </summary>
    public class BoxSharedLinkRequest
    {
        public string Access { get; set; }
        public DateTime? UnsharedAt { get; set; }
        public BoxPermission Permissions { get; set; }
    }
}
