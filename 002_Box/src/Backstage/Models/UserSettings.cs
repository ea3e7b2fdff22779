using System.Xml.Serialization;
using Box.FileSharing;

namespace Box.Backstage.Models
{
    /// <summary>
    /// Saved as XML with an empty namespace; property names become element names, so renaming one
    /// drops that value from existing files.
    /// </summary>
    [XmlRoot("UserSettings", Namespace = "", IsNullable = false)]
    public class UserSettings
    {
        // user's Login name
        public string Login { get; set; }

        // "Ask me before sending [file type] documents" option
        public bool AskBeforeSend { get; set; }

        // "Automatically check for updates" option
        public bool CheckUpdates { get; set; }

        // custom temp folder location
        public string CustomFolderLocation { get; set; }

        // "Do not show available updates link" option
        public bool DisableUpdatesLink { get; set; }

        // "Enable detailed logging"
        public bool EnableDetailedLogging { get; set; }

        // "Exclude specific file types" option
        public bool ExcludeFileTypes { get; set; }

        // "Specific file types to exclude" option
        public string FileTypesToExclude { get; set; }

        // folder settings for quick upload
        public FolderSettings FolderSettings { get; set; }

        /// <summary>
        /// Whether a default quick-upload folder has been chosen.
        /// </summary>
        public bool DefaultFolderSet { get; set; }

        // minimum size of a file that will be shared using box.com
        public string MinFileSize { get; set; }

        // true if all files are to be shared using box.com
        // false if attachments smaller than MinFileSize are to be send using mail client
        public bool SendFilesUsingBox { get; set; }

        // true if only files larger than MinFileSize will be shared using box.com
        // false if all attachments are to be shared using box.com
        public bool SendOnlyFilesAbove { get; set; }

        // user's response saved if the setting "Attaching an Office document from other service to a message" was set to 'ask'
        public UseBoxWhenAttachingFileEnum UseBoxWhenAttachingFile { get; set; }

        // user data
        public BoxUser User { get; set; }
    }
}
