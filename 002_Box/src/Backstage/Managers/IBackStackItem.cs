using System.Collections.Generic;
using Box.FileSharing;

namespace Box.Backstage.Managers
{
    /// <summary>
    /// A folder or search result shown by the picker, kept for going back.
    /// </summary>
    public interface IBackStackItem
    {
        string SearchKeyword { get; set; }

        BoxFolder Parent { get; set; }

        List<BoxResource> ChildResources { get; set; }
    }
}
