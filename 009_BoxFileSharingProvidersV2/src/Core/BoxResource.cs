using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Box.FileSharing
{
    /// <summary>
    /// The value of an item's "type"; BoxJsonDeserializer picks BoxFile, BoxFolder or BoxWebLink by it.
    /// </summary>
    public enum ResourceType
    {
        File,
        Folder,
        [EnumMember(Value = "web_link")]
        WebLink
    }

    /// <summary>
    /// An item of the cloud file service: the fields common to files, folders and web links.
    /// </summary>
    public class BoxResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ResourceType Type { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public long? Size { get; set; }
        public BoxUser CreatedBy { get; set; }
        public BoxUser OwnedBy { get; set; }
        public BoxFolder Parent { get; set; }
        public BoxCollection<BoxFolder> PathCollection { get; set; }
        public BoxSharedLink SharedLink { get; set; }

        [JsonProperty("allowed_shared_link_access_levels")]
        public List<BoxSharedLinkAccessType> AllowedAccessLevels { get; set; }
    }

    public class BoxFile : BoxResource
    {
        public BoxFile()
        {
            Type = ResourceType.File;
        }

        public string Sha1 { get; set; }
        public BoxLock Lock { get; set; }
    }

    public class BoxFolder : BoxResource
    {
        public BoxFolder()
        {
            Type = ResourceType.Folder;
        }

        [JsonProperty("has_collaborations")]
        public bool? HasCollaborators { get; set; }
    }

    public class BoxWebLink : BoxResource
    {
        public BoxWebLink()
        {
            Type = ResourceType.WebLink;
        }
    }

    /// <summary>
    /// The lock on a file: who set it and when it lapses.
    /// </summary>
    public class BoxLock
    {
        public BoxUser CreatedBy { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    public class BoxUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Login { get; set; }
        public string AvatarUrl { get; set; }
        public BoxEnterprise Enterprise { get; set; }
    }

    public class BoxEnterprise
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// A page of a listing: its entries and the count of all entries.
    /// </summary>
    public class BoxCollection<T>
    {
        public List<T> entries { get; set; }
        public int total_count { get; set; }
    }

    /// <summary>
    /// An entry of the recent items list.
    /// </summary>
    public class Recent
    {
        public BoxResource Item { get; set; }
    }

    /// <summary>
    /// Answer to an upload preflight: the address the file content is posted to.
    /// </summary>
    public class BoxPreflight
    {
        public string UploadUrl { get; set; }
    }

    /// <summary>
    /// A file queued for upload, as a new file in DestinationFolder or a new version of DestinationFile.
    /// </summary>
    public class UploadRequest
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public BoxFile DestinationFile { get; set; }
        public BoxFolder DestinationFolder { get; set; }
        public object SaveFileFormat { get; set; }
    }
}
