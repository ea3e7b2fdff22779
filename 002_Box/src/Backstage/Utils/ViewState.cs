namespace Box.Backstage.Utils
{
    /// <summary>
    /// What a file picker is showing. The mail pickers' names (005's FilePickerViewManager and the
    /// Outlook forms) are the states the shared FilePickerControl reads under its own names.
    /// </summary>
    public enum ViewState
    {
        DefaultGetFile,
        DefaultGetFolder,
        Launch,
        LoadingFolders,
        ErrorFetchingFolders,
        ReadOnlyFoldersReturned,
        Root,
        Folder,
        Search,

        /// <summary>Search results are listed: no folder to upload into or create in.</summary>
        SearchResults = DefaultGetFile,

        /// <summary>A folder is listed.</summary>
        FolderView = DefaultGetFolder,
        Default = DefaultGetFolder,
        Loaded = DefaultGetFolder
    }
}
