using Box.FileSharing;

namespace Box.Backstage.Utils
{
    /// <summary>
    /// The folder and link access chosen in the folder picker.
    /// </summary>
    public interface IFolderPickerWithAccessResult
    {
        BoxFolder SelectedFolder { get; set; }

        BoxSharedLinkAccessType AccessType { get; set; }
    }
}
