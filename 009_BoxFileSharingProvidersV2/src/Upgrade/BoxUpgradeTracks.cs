using System.Collections.Generic;

namespace Box.FileSharing
{
    /// <summary>
    /// The upgrade feed: one release per track name, "default" being the track every machine
    /// follows unless another is set.
    /// </summary>
    public class BoxUpgradeTracks
    {
        private const string DefaultTrackName = "default";

        public Dictionary<string, BoxUpgrade> Tracks { get; set; }

        public BoxUpgrade DefaultTrack => GetTrack(DefaultTrackName);

        public bool HasTracks(string track)
        {
            return Tracks != null && track != null && Tracks.ContainsKey(track);
        }

        public BoxUpgrade GetTrack(string track)
        {
            return HasTracks(track) ? Tracks[track] : null;
        }
    }
}
