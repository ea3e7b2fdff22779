using System;
using Box.OutLook_AddIn.Managers;

namespace Box.OutLook_AddIn.Controls
{
    /// <summary>
    /// The upload to start again, as a new file or as a new version of request.File.
    /// </summary>
    public class RetryUploadEventArgs : EventArgs
    {
        public RetryUploadEventArgs(BoxUploadRequest request, bool asNewVersion)
        {
            Request = request;
            AsNewVersion = asNewVersion;
        }

        public BoxUploadRequest Request { get; private set; }

        public bool AsNewVersion { get; private set; }
    }
}
