using System.Collections.Generic;

namespace Box.FileSharing
{
    /// <summary>
    /// A list of upgrade feeds, as the local upgrade.json holds it; callers use the first entry.
    /// </summary>
    public class BoxUpgradeResponse
    {
        public int Count { get; set; }
        public List<BoxUpgradeTracks> Entries { get; set; }
    }
}
