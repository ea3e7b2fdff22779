/*
 * Declares the manager behind the file and folder pickers: browsing with a back stack, sorting,
 * searching, creating, renaming and deleting items, and showing each kind of picker dialog. Forms
 * listen for FolderFetchCompleted and read CurrentViewState and LastBackStackItem to decide what
 * can be saved. LastViewedFolderId is shared state that those forms set.
 */
using System;
using System.Collections.Generic;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.FileSharing;

namespace Box.Backstage.Utils
{
    /// <summary>
    /// Browsing, searching and editing folders in the pickers, and showing the pickers.
    /// </summary>
    public interface IFilePickerViewManager
    {
        event EventHandler FolderFetchCompleted;

        event EventHandler<UserActionEventArgs> UserAction;

        List<IBackStackItem> BackStack { get; }

        string LastViewedFolderId { get; set; }

        IAddFromBoxPickerResult AddFromBoxPickerResult { get; set; }

        IBackStackItem LastBackStackItem();

        ViewState CurrentViewState();

        void SortByDate();

        void SortByOwner();

        void SortBySize();

        void SortByName();

        void DeleteItem(BoxResource resource);

        void RenameItem(BoxResource resource, string newName);

        void CreateNewFolder(string name);

        void LoadFolder(string folderId, bool isRenameOrNewFolder = false);

        void Search(string keyword, bool focusOnfirstElement = false);

        void RemoveSearch();

        void BackTrack();

        void Refresh(bool isRenameOrNewFolder = false);

        /// <summary>
        /// Unlike the other Show methods, this one returns a BoxFolder and takes the attachment
        /// count.
        /// </summary>
        BoxFolder ShowFolderPicker(int attachmentCount);

        IFolderPickerWithAccessResult ShowFolderPickerWithAccess(string folderId = null);

        IAddFromBoxPickerResult ShowAddFromBoxPicker();

        void ShowOpenFilePicker(string folderId = null);

        void ShowSaveFilePicker(string folderId = null, bool isShareRequest = false, bool isViewRequest = false);
    }
}
