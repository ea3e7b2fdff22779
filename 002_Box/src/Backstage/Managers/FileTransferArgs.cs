using System;

namespace Box.Backstage.Managers
{
    using Box.FileSharing;

    /// <summary>
    /// Carries the file and the requested operation for a transfer event; the three flags are
    /// independent, so handlers decide which ones to honour.
    /// </summary>
    public class FileTransferArgs : EventArgs
    {
        /// <summary>
        /// The BoxFile object representing the file to download.
        /// </summary>
        public BoxFile File { get; set; }

        /// <summary>
        /// Whether this operation is a "download" operation.
        /// </summary>
        public bool IsDownload { get; set; }

        /// <summary>
        /// Whether this operation is a "share" operation.
        /// </summary>
        public bool IsShare { get; set; }

        /// <summary>
        /// Whether this operation is a "view on Box" operation.
        /// </summary>
        public bool IsViewOnBox { get; set; }
    }
}
