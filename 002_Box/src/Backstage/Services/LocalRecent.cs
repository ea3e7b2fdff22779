using Box.FileSharing;

namespace Box.Backstage.Services
{
    /// <summary>
    /// A cloud item opened on this machine, with the local path of its copy.
    /// </summary>
    public class LocalRecent
    {
        public string FullPath { get; set; }

        public Recent Recent { get; set; }
    }
}
