/*
 * Defines a back-stack entry and two event-argument types. FilePickerViewManager treats an entry
 * with a Parent folder as a folder view, and an entry with only a SearchKeyword and children as a
 * search result.
 */
using Box.FileSharing;
using System;
using System.Collections.Generic;

namespace Box.Backstage.Managers
{
    public class BackStackItem : IBackStackItem
    {
        public string SearchKeyword { get; set; }
        public BoxFolder Parent { get; set; }
        public List<BoxResource> ChildResources { get; set; }
        public BackStackItem()
        {
        }
    }

    public class RenameNewFolderEventArgs : System.EventArgs
    {
        public RenameNewFolderEventArgs() { }
    }


    public class SearchEventArgs : EventArgs
    {
        public string Keyword { get; set; }
        public bool FocusOnFirstElement { get; set; }
    }

}
