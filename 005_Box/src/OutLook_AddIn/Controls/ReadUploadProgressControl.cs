using Box.Backstage.Utils;
using Box.OutLook_AddIn.Forms;
using Box.OutLook_AddIn.Managers;

namespace Box.OutLook_AddIn.Controls
{
    /// <summary>
    /// An upload of a received attachment into the chosen folder.
    /// </summary>
    public class ReadUploadProgressControl : UploadProgressControl
    {
        public ReadUploadProgressControl(BoxUploadRequest request, ReadUploadDialog dialog)
            : base(request)
        {
        }

        public void UpdateProgressWithSuccess()
        {
            ShowSuccess(CommonFunctions.GetString("UploadComplete"));
        }
    }
}
