using System.Collections.Generic;

namespace Box.FileSharing
{
    /// <summary>
    /// The items and link access chosen in the attach picker.
    /// </summary>
    public interface IAddFromBoxPickerResult
    {
        List<BoxResource> SelectedResources { get; set; }

        BoxSharedLinkAccessType AccessType { get; set; }
    }
}
