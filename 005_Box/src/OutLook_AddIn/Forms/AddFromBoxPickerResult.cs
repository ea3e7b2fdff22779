/*
 * Holds what the attach picker returns: the chosen resources, in a list created empty so items can
 * be added at once, plus one shared-link access type.
 */
using System.Collections.Generic;
using Box.FileSharing;

namespace Box.OutLook_AddIn.Forms {
    public class AddFromBoxPickerResult : IAddFromBoxPickerResult {
        public AddFromBoxPickerResult() {
            SelectedResources = new List<BoxResource>();
        }

        public List<BoxResource> SelectedResources { get; set; }

        public BoxSharedLinkAccessType AccessType { get; set; }
    }
}
