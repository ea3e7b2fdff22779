namespace Box.FileSharing
{
    /// <summary>
    /// One release in the upgrade feed: its version, the rollout percentage that admits a machine,
    /// and the zip (address and SHA1) that holds the installer.
    /// </summary>
    public class BoxUpgrade
    {
        public string Version { get; set; }
        public int? Roullout { get; set; }
        public string CheckSum { get; set; }
        public string DownloadUrl { get; set; }
        public BoxUpgradeCustomMetadata CustomMetadata { get; set; }
    }

    public class BoxUpgradeCustomMetadata
    {
        /// <summary>
        /// File name of the installer inside the zip; the zip itself is named this plus ".zip".
        /// </summary>
        public string InstallExecutable { get; set; }
    }
}
