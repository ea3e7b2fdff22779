/*
 * Event data carrying the Box file that an event concerns.
 */
using Box.FileSharing;
using System;

namespace Box.Backstage.Services
{
    public class FileEventArgs : EventArgs
    {
        public BoxFile File { get; set; }
    }
}
