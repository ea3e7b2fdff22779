namespace Box.Backstage.Utils
{
    /// <summary>
    /// What a file picker is showing.
    /// </summary>
    public enum ViewState
    {
        Default,
        DefaultGetFile,
        DefaultGetFolder,
        Launch,
        Loaded,
        LoadingFolders,
        ErrorFetchingFolders,
        ReadOnlyFoldersReturned,
        Root,
        Folder,
        FolderView,
        Search,
        SearchResults
    }
}
