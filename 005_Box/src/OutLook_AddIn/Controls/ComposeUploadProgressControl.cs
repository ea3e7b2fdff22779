using Box.Backstage.Utils;
using Box.FileSharing;
using Box.OutLook_AddIn.Managers;

namespace Box.OutLook_AddIn.Controls
{
    /// <summary>
    /// An upload from a new mail: once uploaded, a shared link is made and inserted into the mail.
    /// </summary>
    public class ComposeUploadProgressControl : UploadProgressControl
    {
        public ComposeUploadProgressControl(BoxUploadRequest request)
            : base(request)
        {
        }

        public void UpdateProgressWithSuccess(BoxFile file)
        {
            ShowSuccess(CommonFunctions.GetString("SharingLinkLoading"));
        }

        public void SharedLinkGenerationFailed(BoxException ex)
        {
            ShowSuccess(CommonFunctions.GetString("ErrorCannotGenerateSharedLink"));
        }
    }
}
