/*
 * A Windows Forms control that browses remote folders through a shared picker view manager
 * resolved from the service locator. User actions send requests to the manager and show the
 * loading image: opening items, picking an ancestor in the path combo, home, refresh, back,
 * search, rename, delete and new folder. The manager then raises FolderFetchCompleted, which calls
 * LoadDataToDisplay. That method rebuilds the list, the path combo and the toolbar button states
 * from the manager's last back-stack item. The event may arrive off the UI thread, so updates are
 * marshalled with Invoke. CleanUp must be called to detach the manager subscription, because
 * Dispose does not remove it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Box.Backstage.Forms;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;

namespace Box.Backstage.Controls
{
    public class FilePickerControl : UserControl
    {
        /// <summary>
        /// Set only at construction. When true, files are still listed but drawn in light gray.
        /// </summary>
        private readonly bool _hideFiles;
        /// <summary>
        /// Holds only the name and kind (file or folder) of the last item created or renamed. After
        /// a RenameNewFolderEventArgs fetch, the list uses it to find and select the matching row.
        /// </summary>
        private BoxResource _modifiedItem;
        /// <summary>
        /// When non-null, the list filters by this format instead of by the supported-types check
        /// box.
        /// </summary>
        private SavingFileFormat _fileFormat;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView ItemListView;
        private System.Windows.Forms.Button ButtonBack;
        private Box.Backstage.Forms.FolderPathComboBoxControl pathComboBox;
        private System.Windows.Forms.PictureBox loadingImage;
        private System.Windows.Forms.Button RefreshButton;
        private Box.Backstage.Forms.SearchBoxControl SearchBox;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.Button NewFolderButton;
        private System.Windows.Forms.Button HomeButton;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.CheckBox typeCheckBox;

        public event EventHandler SelectionChanged;
        public event EventHandler FileDoubleClicked;

        /// <summary>
        /// Resolved from the service locator on every access rather than cached in a field.
        /// </summary>
        private static IFilePickerViewManager PickerViewManager => ServiceLocator.Instance.GetService<IFilePickerViewManager>();

        private static IMessageService MessageService => ServiceLocator.Instance.GetService<IMessageService>();

        public FilePickerControl(bool multiSelectEnabled = false, bool showTypeCheckBox = true, bool hideFiles = false)
        {
            // Controls must exist before resources, images and handlers are attached, so
            // InitializeComponent runs first.
            InitializeComponent();
            InitializeResources();
            InitializeImageList();

            ItemListView.ItemActivate += OpenFileFolder_Click;
            ItemListView.ColumnClick += ItemListView_ColumnClick;
            ItemListView.AfterLabelEdit += ItemListView_AfterLabelEdit;
            ItemListView.ItemSelectionChanged += ItemListView_ItemSelectionChanged;
            // This subscription lives on the manager service, not on a child control, so only
            // CleanUp detaches it.
            PickerViewManager.FolderFetchCompleted += PickerViewManager_FolderFetchCompleted;
            SearchBox.ExecuteSearchStarted += SearchBox_ExecuteSearchStarted;
            SearchBox.SearchCanceled += SearchBox_SearchCanceled;
            ItemListView.MouseDown += ItemListView_MouseDown;
            NewFolderButton.Click += NewFolderButton_Click;
            pathComboBox.SelectedIndexChanged += pathComboBox_SelectedIndexChanged;

            SetToolTips();

            SetAccessibilityProperties();
            // The handler is attached before Checked is set below. With showTypeCheckBox true, the
            // Checked change from false to true fires it and populates the list once during
            // construction.
            typeCheckBox.CheckStateChanged += (sender, e) => PopulateFileFolderListView();
            typeCheckBox.Visible = showTypeCheckBox;
            typeCheckBox.Checked = showTypeCheckBox;
            // Overrides the designer's MultiSelect = false. SelectedItems can then hold several
            // rows, though delete, rename and open act only on the first.
            ItemListView.MultiSelect = multiSelectEnabled;
            _hideFiles = hideFiles;

        }

        /// <summary>
        /// Returns the list view's live collection, so later selection changes show through it.
        /// </summary>
        public ListView.SelectedListViewItemCollection SelectedItems()
        {
            return ItemListView.SelectedItems;
        }

        public void ClearAllSelection()
        {
            ItemListView.SelectedItems.Clear();
        }
        
        /// <summary>
        /// Detaches FolderFetchCompleted from the manager. Without this, the manager keeps calling
        /// into a control that may be disposed.
        /// </summary>
        public void CleanUp()
        {
            PickerViewManager.FolderFetchCompleted -= PickerViewManager_FolderFetchCompleted;
        }

        public BoxFolder CurrentBoxFolder()
        {
            // Yields null when the selected entry is not a BoxFolder, such as the search-results
            // text entry.
            return pathComboBox.SelectedItem as BoxFolder;
        }

        public SavingFileFormat FileFormat
        {
            get => _fileFormat;
            // Setting a format permanently hides the type check box and refilters the current
            // listing with IsSupportedFileFormat.
            set
            {
                _fileFormat = value;
                typeCheckBox.Visible = false;
                PopulateFileFolderListView();
            }
        }

        private void pathComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The last combo entry is always the current folder, which PopulatePathComboBox
            // selects. The guard makes that programmatic selection a no-op, so only ancestors
            // load. With three entries, index 2 is ignored and index 0 loads the root.
            if (pathComboBox.SelectedIndex < pathComboBox.Items.Count - 1)
            {
                var folder = pathComboBox.SelectedItem as BoxFolder;
                if (folder != null)
                {
                    loadingImage.Visible = true;
                    PickerViewManager.LoadFolder(folder.Id);
                }
            }
        }

        private void NewFolderButton_Click(object sender, EventArgs e)
        {
            // Adds a placeholder row with no Tag and opens it for editing. The missing Tag is how
            // ItemListView_AfterLabelEdit tells a new folder apart from a rename.
            ItemListView.Items.Add(
                    CommonFunctions.GetString("NewFolder"),
                    ItemListView.SmallImageList.Images.IndexOfKey("folderPrivate")
            ).BeginEdit();
        }

        /// <summary>
        /// Deletes only the first selected row, after an OK/Cancel confirmation naming the item.
        /// The refreshed listing arrives later through FolderFetchCompleted.
        /// </summary>
        void contextMenuStrip_DeleteClicked(object sender, EventArgs e)
        {
            if (ItemListView.SelectedItems.Count > 0)
            {
                var selectedItem = ItemListView.SelectedItems[0].Tag as BoxResource;
                if (selectedItem != null)
                {
                    if (MessageService.ShowDialogWithTitle(MessageBoxButtons.OKCancel, "FilePickerDeleteTitle",
                            "FilePickerConfirmDelete",
                            selectedItem.Name) == DialogResult.OK)
                    {
                        loadingImage.Visible = true;
                        PickerViewManager.DeleteItem(selectedItem);
                    }
                }
            }
        }

        void contextMenuStrip_RenameClicked(object sender, EventArgs e)
        {
            if (ItemListView.SelectedItems.Count > 0)
            {
                ItemListView.SelectedItems[0].BeginEdit();
            }
        }

        void ItemListView_MouseDown(object sender, MouseEventArgs e)
        {
            // The menu is rebuilt on every right-click, and only when fewer than two rows are
            // selected. A hit on a row offers Delete and Rename. Empty space offers New Folder,
            // but only in the folder-picking state.
            if (e.Button == MouseButtons.Right && ItemListView.SelectedItems.Count < 2)
            {
                ListViewHitTestInfo hitTestInfo = ItemListView.HitTest(e.X, e.Y);
                contextMenuStrip.Items.Clear();
                if (hitTestInfo.Item != null)
                {
                    contextMenuStrip.Items.Add(CommonFunctions.GetString("Delete"),
                            CommonFunctions.GetObject("delete") as Image,
                            new EventHandler(contextMenuStrip_DeleteClicked));
                    contextMenuStrip.Items.Add(CommonFunctions.GetString("Rename"),
                            CommonFunctions.GetObject("rename") as Image,
                            new EventHandler(contextMenuStrip_RenameClicked));
                    var location = e.Location;
                    // Mouse coordinates are relative to the list view while the menu is shown
                    // relative to this control, so the list view's offset is added.
                    location.Offset(ItemListView.Location);
                    contextMenuStrip.Show(this, location);
                }
                else if (PickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder)
                {
                    contextMenuStrip.Items.Add(CommonFunctions.GetString("ToolTipNewFolder"),
                            CommonFunctions.GetObject("new_folder") as Image,
                            new EventHandler(NewFolderButton_Click));
                    var location = e.Location;
                    location.Offset(ItemListView.Location);
                    contextMenuStrip.Show(this, location);
                }
            }
        }

        /// <summary>
        /// Static because it touches only the manager. The search box raises it when its search is
        /// cleared.
        /// </summary>
        static void SearchBox_SearchCanceled(object sender, EventArgs e)
        {
            PickerViewManager.RemoveSearch();
        }

        private void SearchBox_ExecuteSearchStarted(object sender, EventArgs e)
        {
            var searchArgs = e as SearchEventArgs;
            // Blank or whitespace keywords are ignored and no loading image is shown. Anything
            // else becomes a manager search.
            if (searchArgs != null && !string.IsNullOrWhiteSpace(searchArgs.Keyword))
            {
                loadingImage.Visible = true;
                PickerViewManager.Search(searchArgs.Keyword, searchArgs.FocusOnFirstElement);
            }
        }

        private void ItemListView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // e.Label is null when the user leaves the label unchanged or cancels.
            var newName = e.Label;
            // An untagged row is the placeholder from NewFolderButton_Click. A null or blank label
            // falls back to the localized "NewFolder" text, then it is trimmed and sent as a
            // create request.
            if (ItemListView.Items[e.Item].Tag == null)
            {
                newName = string.IsNullOrWhiteSpace(newName) ? CommonFunctions.GetString("NewFolder") : newName;
                newName = newName.Trim();
                loadingImage.Visible = true;
                PickerViewManager.CreateNewFolder(newName);

                // Stored so the RenameNewFolderEventArgs fetch can scroll to and select the new
                // folder by name.
                _modifiedItem = new BoxFolder { Name = newName };
            }
            else if (ItemListView.SelectedItems.Count > 0 && !string.IsNullOrWhiteSpace(newName))
            {
                newName = newName.Trim();
                var selectedItem = ItemListView.SelectedItems[0].Tag as BoxResource;
                if (selectedItem != null)
                {
                    loadingImage.Visible = true;
                    PickerViewManager.RenameItem(selectedItem, newName);
                    _modifiedItem = selectedItem is BoxFile
                        ? (BoxResource)new BoxFile { Name = newName }
                        : new BoxFolder { Name = newName };
                }
            }
            else
            {
                // A cancelled or blank rename asks the manager to reload so the list is rebuilt
                // from the manager's data.
                PickerViewManager.Refresh();
            }
        }

        /// <summary>
        /// Column indexes follow the order columns are added in InitializeResources: 0 name, 1
        /// modified date, 2 size, 3 owner. Other indexes are ignored.
        /// </summary>
        private static void ItemListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == 0)
            {
                PickerViewManager.SortByName();
            }
            else if (e.Column == 1)
            {
                PickerViewManager.SortByDate();
            }
            else if (e.Column == 2)
            {
                PickerViewManager.SortBySize();
            }
            else if (e.Column == 3)
            {
                PickerViewManager.SortByOwner();
            }
        }

        /// <summary>
        /// Wired to ItemActivate and only considers the first selected row. Folders are navigated
        /// into, files raise FileDoubleClicked for the host, and untagged rows do nothing.
        /// </summary>
        public void OpenFileFolder_Click(object sender, EventArgs e)
        {
            if (ItemListView.SelectedItems.Count > 0)
            {
                var selectedItem = ItemListView.SelectedItems[0].Tag;
                if (selectedItem is BoxFolder folder)
                {
                    loadingImage.Visible = true;
                    PickerViewManager.LoadFolder(folder.Id);
                }
                else if (selectedItem is BoxFile)
                {
                    CommonFunctions.FireEvent(this, FileDoubleClicked);
                }
            }
        }

        /// <summary>
        /// Decides whether the finished fetch should be drawn, then updates the UI on the right
        /// thread.
        /// </summary>
        private void PickerViewManager_FolderFetchCompleted(object sender, EventArgs e)
        {
            var shouldLoad = false;
            var scrollTo = false;
            var focusOnFirstElement = false;

             // A search result is drawn only if its keyword equals the text still in the search
             // box. Results from an older or cleared search are dropped, and the loading image
             // stays shown.
             if (e is SearchEventArgs searchArgs)
            {
                shouldLoad = !string.IsNullOrEmpty(searchArgs.Keyword) &&
                         searchArgs.Keyword.Equals(SearchBox.SearchKeyword);
                if (searchArgs.FocusOnFirstElement)
                {
                    focusOnFirstElement = true;
                }
            }
            else if (e is RenameNewFolderEventArgs)
            {
                // Create or rename results also ask the list to scroll to and select
                // _modifiedItem.
                scrollTo = true;
                shouldLoad = true;
            }
            else
            {
                shouldLoad = true;
            }

            // Skips UI work while the control is being disposed.
            if (this.Disposing)
            {
                return;
            }

            // When called off the UI thread, both the hide and the reload go through Invoke, which
            // blocks until the UI thread has run them.
            if (loadingImage.InvokeRequired)
            {
                var hideAction = new UpdateUiDelegate(() => { loadingImage.Visible = false; });

                if (shouldLoad)
                {
                    this.Invoke(hideAction);
                    var loadAction = new UpdateFilePickerDelegate(LoadDataToDisplay);
                    this.Invoke(loadAction, scrollTo, focusOnFirstElement);
                }
            }
            else
            {
                if (shouldLoad)
                {
                    loadingImage.Visible = false;
                    LoadDataToDisplay(scrollTo, focusOnFirstElement);
                }
            }
        }

        private void ItemListView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // Passes null event args. Listeners re-read SelectedItems themselves.
            SelectionChanged?.Invoke(this, null);
        }

        private void LoadDataToDisplay(bool scrollToItem = false, bool focusOnFirstItem = false)
        {
            // Items.Clear during repopulation drops the focused item, so whether the list had
            // focus is captured first.
            var listViewFocused = false;
            if (ItemListView.Focused && ItemListView.FocusedItem != null && ItemListView.Items.Count > 0)
            {
                listViewFocused = true;
            }
            PopulateFileFolderListView(scrollToItem);
            PopulatePathComboBox();
            SetBackButtonVisibility();
            SetNewFolderButtonEnabled();

            // Focus returns to the first row if the list had focus before, or if the search asked
            // for it. Nothing happens when the new listing is empty.
            if ((focusOnFirstItem || listViewFocused) && ItemListView.Items.Count > 0)
            {
                ItemListView.Focus();
                ItemListView.Select();
                ItemListView.Items[0].Focused = true;
            }
        }

        private void PopulateFileFolderListView(bool scrollToItem = false)
        {
            // The list is always cleared, but only refilled in the file- or folder-picking states.
            // In any other state it stays empty.
            ItemListView.Items.Clear();

            if (PickerViewManager.CurrentViewState() == ViewState.DefaultGetFile ||
                 PickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder)
            {
                foreach (BoxResource resource in PickerViewManager.LastBackStackItem().ChildResources)
                {
                    // Web links are never listed.
                    if (resource is BoxWebLink)
                        continue;

                    // Filters apply only to files, never to folders. A set FileFormat takes
                    // priority. Otherwise the check box, when ticked, hides files whose type is
                    // not supported.
                    if (FileFormat != null)
                    {
                        if (resource is BoxFile && !CommonFunctions.IsSupportedFileFormat(FileFormat, resource.Name))
                            continue;
                    }
                    else
                    {
                        if (resource is BoxFile && typeCheckBox.Checked &&
                            !CommonFunctions.IsSupportedDocumentType(resource.Name))
                            continue;
                    }

                    // Default icon, used when a file's extension has no image in the list.
                    int imageIndex = ItemListView.SmallImageList.Images.IndexOfKey("fla");

                    // Set Folder image icon.
                    if (resource is BoxFolder)
                    {
                        BoxFolder folder = resource as BoxFolder;
                        // HasCollaborators is nullable, so null counts as a private folder.
                        if (folder.HasCollaborators != null && folder.HasCollaborators.Value)
                        {
                            imageIndex = ItemListView.SmallImageList.Images.IndexOfKey("folderCollab");
                        }
                        else
                        {
                            imageIndex = ItemListView.SmallImageList.Images.IndexOfKey("folderPrivate");
                        }
                    }
                    else
                    {
                        // The icon key is the text after the last dot. "a.b.docx" uses "docx" if
                        // the image list has it. "README" splits into one part and keeps the
                        // default.
                        string[] fileSuffix = resource.Name.Split('.');
                        if (fileSuffix.Length > 1 &&
                             ItemListView.SmallImageList.Images.ContainsKey(fileSuffix[fileSuffix.Length - 1]))
                        {
                            imageIndex = ItemListView.SmallImageList.Images.IndexOfKey(fileSuffix[fileSuffix.Length - 1]);
                        }
                    }

                    var item = new ListViewItem(resource.Name, imageIndex);
                    item.SubItems.Add(resource.ModifiedAt.Value.ToString());

                    if (resource is BoxFile)
                    {
                        // Folders get an empty size cell so the owner always lands in the fourth
                        // column.
                        item.SubItems.Add(TranslateFileSize(resource.Size.Value));

                        if (_hideFiles)
                        {
                            // Only the color changes. The file is still listed and can still be
                            // selected.
                            item.ForeColor = Color.LightGray;
                        }
                    }
                    else
                    {
                        item.SubItems.Add(string.Empty);
                    }

                    item.SubItems.Add(resource.OwnedBy.Login);
                    item.Tag = resource;
                    ItemListView.Items.Add(item);
                }

                // Finds the first row of the same kind whose name matches case-insensitively, then
                // scrolls it into view and selects it. No match leaves the selection empty.
                if (scrollToItem && _modifiedItem != null)
                {
                    var totalItems = ItemListView.Items.Cast<ListViewItem>();
                    var focusedItem = _modifiedItem is BoxFile
                        ? totalItems.FirstOrDefault(item => item.Tag is BoxFile file && file.Name.Equals(_modifiedItem.Name,
                              StringComparison.InvariantCultureIgnoreCase))
                        : totalItems.FirstOrDefault(item => item.Tag is BoxFolder folder && folder.Name.Equals(_modifiedItem.Name,
                              StringComparison.InvariantCultureIgnoreCase));

                    if (focusedItem != null)
                    {
                        var indexOffocusedItem = focusedItem.Index;
                        ItemListView.EnsureVisible(indexOffocusedItem);
                        ItemListView.Items[indexOffocusedItem].Selected = true;
                    }
                }
            }
        }

        private void PopulatePathComboBox()
        {
            if (PickerViewManager.CurrentViewState() == ViewState.DefaultGetFile ||
                 PickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder)
            {
                pathComboBox.Items.Clear();
                // A null Parent on the last back-stack item marks a search-result view. The combo
                // then holds only a formatted "search results" string.
                var currentFolder = PickerViewManager.LastBackStackItem().Parent;
                if (currentFolder == null)
                {
                    var keyword = PickerViewManager.LastBackStackItem().SearchKeyword;
                    pathComboBox.Items.Add(string.Format(CommonFunctions.GetString("SearchResults"), keyword));
                }
                else
                {
                    // With no path entries the current folder is the root, and its display name is
                    // overwritten with the localized "AllFiles".
                    if (currentFolder.PathCollection == null || currentFolder.PathCollection.total_count == 0)
                    {
                        currentFolder.Name = CommonFunctions.GetString("AllFiles");
                        pathComboBox.Items.Add(currentFolder);
                    }
                    else
                    {
                        // Renames the root entry of the path collection in place, so the
                        // breadcrumb shows "AllFiles" instead of the server name.
                        currentFolder.PathCollection
                            .entries.Where(x => x.Id.Equals(Constants.RootFolderId)).FirstOrDefault().Name =
                            CommonFunctions.GetString("AllFiles");

                        // Ancestors are added from the path collection in order, then the current
                        // folder last.
                        foreach (var folder in currentFolder.PathCollection.entries)
                        {
                            pathComboBox.Items.Add(folder);
                        }

                        pathComboBox.Items.Add(currentFolder);
                    }
                }
            }

            // Always selects the last entry, which pathComboBox_SelectedIndexChanged ignores. On
            // an empty combo this sets -1, meaning no selection.
            pathComboBox.SelectedIndex = pathComboBox.Items.Count - 1;
        }

        private void SetBackButtonVisibility()
        {
            // Back is usable only when there is a previous entry to return to, meaning more than
            // one back-stack item.
            ButtonBack.Enabled = PickerViewManager.BackStack.Count > 1;
        }

        private void SetNewFolderButtonEnabled()
        {
            // Creating folders is offered only in the folder-picking state.
            NewFolderButton.Enabled = PickerViewManager.CurrentViewState() == ViewState.DefaultGetFolder;
        }

        private void InitializeResources()
        {
            // Column order here fixes the index mapping used by ItemListView_ColumnClick and the
            // sub-item order in PopulateFileFolderListView.
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerName"), 230, HorizontalAlignment.Left);
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerModifiedDate"), 160, HorizontalAlignment.Left);
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerSize"), 80, HorizontalAlignment.Left);
            ItemListView.Columns.Add(CommonFunctions.GetString("FilePickerOwner"), 150, HorizontalAlignment.Left);

            ButtonBack.Image = CommonFunctions.GetObject("back") as Image;
            NewFolderButton.Image = CommonFunctions.GetObject("new_folder") as Image;
            RefreshButton.Image = CommonFunctions.GetObject("refresh") as Image;
            loadingImage.Image = CommonFunctions.GetObject("loader_t") as Image;
            HomeButton.Image = CommonFunctions.GetObject("filepicker_home") as Image;

            typeCheckBox.Text = CommonFunctions.GetString("FilePickerSupportedTypes");
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            // Unlike the other navigation buttons, this does not show the loading image.
            PickerViewManager.BackTrack();
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            loadingImage.Visible = true;
            PickerViewManager.Refresh();
        }

        private void HomeButton_Click(object sender, EventArgs e)
        {
            loadingImage.Visible = true;
            // Home loads the root folder by its fixed id.
            PickerViewManager.LoadFolder(Constants.RootFolderId);
        }

        private void InitializeImageList()
        {
            ItemListView.SmallImageList = CommonFunctions.GetImageList();
        }

        /// <summary>
        /// Lays the toolbar out from the right edge inward, then fills the remaining space. Take a
        /// parent of 800x500 with margin 40: the client is 800x460. Search X = 800-166-10 = 624,
        /// new folder X = 624-22-10 = 592, and refresh X = 592-22-10 = 560. The combo starts at
        /// 28+22+10 = 60 and is 560-10-60 = 490 wide.
        /// </summary>
        public void ResizeControl(Size parentSize, int bottomMargin)
        {
            this.ClientSize = new Size(parentSize.Width, parentSize.Height - bottomMargin);

            SearchBox.Location = new Point(this.ClientSize.Width - SearchBox.Width - 10, SearchBox.Location.Y);
            NewFolderButton.Location =
                new Point(SearchBox.Location.X - NewFolderButton.Width - 10, RefreshButton.Location.Y);
            // Must run after the new-folder button moves, because it is placed relative to that
            // button's new X.
            RefreshButton.Location =
                new Point(NewFolderButton.Location.X - RefreshButton.Width - 10, RefreshButton.Location.Y);
            pathComboBox.Width = RefreshButton.Location.X - 10 - (HomeButton.Location.X + HomeButton.Width + 10);
            pathComboBox.Location = new Point(HomeButton.Location.X + HomeButton.Width + 10, pathComboBox.Location.Y);
            typeCheckBox.Location = new Point(ButtonBack.Location.X, this.ClientSize.Height - typeCheckBox.Height - 10);

            // The list sits 10px below the back button and ends 10px above the check box, which is
            // pinned near the bottom.
            ItemListView.Location = new Point(ButtonBack.Location.X, ButtonBack.Location.Y + ButtonBack.Height + 10);
            ItemListView.Width = SearchBox.Location.X + SearchBox.Width - ButtonBack.Location.X;
            ItemListView.Height = typeCheckBox.Location.Y - ItemListView.Location.Y - 10;

            // Puts the loading image's top-left corner at the list's center, not the image's own
            // center.
            loadingImage.Location = new Point(
                    ItemListView.Location.X + ItemListView.Width / 2,
                    ItemListView.Location.Y + ItemListView.Height / 2
            );
        }

        /// <summary>
        /// Uses binary units and integer division, so results truncate. 1 to 1023 bytes shows 1 KB,
        /// 0 bytes falls to the KB branch and shows 0 KB, and 5,000,000 bytes shows 4 MB. Anything
        /// at or above 1 GB uses GB.
        /// </summary>
        private static string TranslateFileSize(long bytes)
        {
            var KB = (long)Math.Pow(2, 10);
            var MB = KB * KB;
            var GB = MB * KB;

            if (bytes > 0 && bytes < KB)
            {
                var size = 1;
                return string.Format(CommonFunctions.GetString("KiloByte"), size);
            }

            if (bytes < MB)
            {
                var size = bytes / KB;
                return string.Format(CommonFunctions.GetString("KiloByte"), size);
            }

            if (bytes < GB)
            {
                var size = bytes / MB;
                return string.Format(CommonFunctions.GetString("MegaByte"), size);
            }

            var gbSize = bytes / GB;
            return string.Format(CommonFunctions.GetString("GigaByte"), gbSize);
        }

        /// <summary>
        /// Tooltip texts are localized keys, reused below as accessible names.
        /// </summary>
        private void SetToolTips()
        {
            toolTip.SetToolTip(ButtonBack, CommonFunctions.GetString("ToolTipBack"));
            toolTip.SetToolTip(HomeButton, CommonFunctions.GetString("ToolTipHome"));
            toolTip.SetToolTip(RefreshButton, CommonFunctions.GetString("ToolTipRefresh"));
            toolTip.SetToolTip(NewFolderButton, CommonFunctions.GetString("ToolTipNewFolder"));
            toolTip.SetToolTip(pathComboBox, CommonFunctions.GetString("ToolTipFolders"));
            SearchBox.ToolTipSearchTextBox(toolTip, CommonFunctions.GetString("ToolTipSearchBox"));
            SearchBox.ToolTipSearchIcon(toolTip, CommonFunctions.GetString("ToolTipSearchIcon"));
            SearchBox.ToolTipDeleteIcon(toolTip, CommonFunctions.GetString("ToolTipResetSearchText"));
        }

        /// <summary>
        /// Accessible names match the tooltips, so screen readers announce the same labels.
        /// </summary>
        private void SetAccessibilityProperties()
        {
            ButtonBack.AccessibleName = CommonFunctions.GetString("ToolTipBack");
            HomeButton.AccessibleName = CommonFunctions.GetString("ToolTipHome");
            RefreshButton.AccessibleName = CommonFunctions.GetString("ToolTipRefresh");
            NewFolderButton.AccessibleName = CommonFunctions.GetString("ToolTipNewFolder");
            pathComboBox.AccessibleName = CommonFunctions.GetString("ToolTipFolders");
            SearchBox.AccessibleName = CommonFunctions.GetString("ToolTipSearchBox");

            SearchBox.AccessibleNameSearchTextBox(CommonFunctions.GetString("ToolTipSearchBox"));
            SearchBox.AccessibleNameSearchIcon(CommonFunctions.GetString("ToolTipSearchIcon"));
            SearchBox.AccessibleNameDeleteIcon(CommonFunctions.GetString("ToolTipResetSearchText"));
        }

        /// <summary>
        /// Disposes the designer container, which owns the context menu and tooltip. The manager
        /// subscription is not touched here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout code. Sizes and positions here are the starting layout that
        /// ResizeControl later overrides. It ends by applying the tab order.
        /// </summary>
        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ItemListView = new System.Windows.Forms.ListView();
            this.ButtonBack = new System.Windows.Forms.Button();
            this.loadingImage = new System.Windows.Forms.PictureBox();
            this.RefreshButton = new System.Windows.Forms.Button();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.NewFolderButton = new System.Windows.Forms.Button();
            this.HomeButton = new System.Windows.Forms.Button();
            this.SearchBox = new Box.Backstage.Forms.SearchBoxControl();
            this.pathComboBox = new Box.Backstage.Forms.FolderPathComboBoxControl();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.typeCheckBox = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.loadingImage)).BeginInit();
            this.SuspendLayout();
            // 
            // ItemListView
            // 
            this.ItemListView.FullRowSelect = true;
            this.ItemListView.LabelEdit = true;
            this.ItemListView.LabelWrap = false;
            this.ItemListView.Location = new System.Drawing.Point(3, 30);
            this.ItemListView.MultiSelect = false;
            this.ItemListView.Name = "ItemListView";
            this.ItemListView.Size = new System.Drawing.Size(645, 237);
            this.ItemListView.UseCompatibleStateImageBehavior = false;
            this.ItemListView.View = System.Windows.Forms.View.Details;
            this.ItemListView.HideSelection = false;
            // 
            // ButtonBack
            // 
            this.ButtonBack.Enabled = false;
            this.ButtonBack.FlatAppearance.BorderSize = 0;
            this.ButtonBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ButtonBack.ForeColor = System.Drawing.SystemColors.Control;
            this.ButtonBack.Location = new System.Drawing.Point(3, 3);
            this.ButtonBack.Name = "ButtonBack";
            this.ButtonBack.Size = new System.Drawing.Size(22, 22);
            this.ButtonBack.UseVisualStyleBackColor = true;
            this.ButtonBack.Click += new System.EventHandler(this.ButtonBack_Click);
            // 
            // loadingImage
            // 
            this.loadingImage.BackColor = System.Drawing.SystemColors.Window;
            this.loadingImage.Location = new System.Drawing.Point(298, 142);
            this.loadingImage.Name = "loadingImage";
            this.loadingImage.Size = new System.Drawing.Size(36, 36);
            // 
            // RefreshButton
            // 
            this.RefreshButton.FlatAppearance.BorderSize = 0;
            this.RefreshButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.RefreshButton.ForeColor = System.Drawing.SystemColors.Control;
            this.RefreshButton.Location = new System.Drawing.Point(440, 3);
            this.RefreshButton.Name = "RefreshButton";
            this.RefreshButton.Size = new System.Drawing.Size(22, 22);
            this.RefreshButton.UseVisualStyleBackColor = true;
            this.RefreshButton.Click += new System.EventHandler(this.RefreshButton_Click);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(61, 4);
            // 
            // NewFolderButton
            // 
            this.NewFolderButton.FlatAppearance.BorderSize = 0;
            this.NewFolderButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.NewFolderButton.ForeColor = System.Drawing.SystemColors.Control;
            this.NewFolderButton.Location = new System.Drawing.Point(468, 3);
            this.NewFolderButton.Name = "NewFolderButton";
            this.NewFolderButton.Size = new System.Drawing.Size(22, 22);
            this.NewFolderButton.UseVisualStyleBackColor = true;
            // 
            // HomeButton
            // 
            this.HomeButton.FlatAppearance.BorderSize = 1;
            this.HomeButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.HomeButton.ForeColor = System.Drawing.SystemColors.Control;
            this.HomeButton.Location = new System.Drawing.Point(28, 3);
            this.HomeButton.Name = "HomeButton";
            this.HomeButton.Size = new System.Drawing.Size(22, 22);
            this.HomeButton.UseVisualStyleBackColor = true;
            this.HomeButton.Click += new System.EventHandler(this.HomeButton_Click);
            // 
            // SearchBox
            // 
            this.SearchBox.Location = new System.Drawing.Point(496, 3);
            this.SearchBox.MaximumSize = new System.Drawing.Size(166, 22);
            this.SearchBox.MinimumSize = new System.Drawing.Size(166, 22);
            this.SearchBox.Name = "SearchBox";
            this.SearchBox.SearchKeyword = "";
            this.SearchBox.Size = new System.Drawing.Size(166, 22);
            // 
            // pathComboBox
            // 
            this.pathComboBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.pathComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.pathComboBox.FormattingEnabled = true;
            this.pathComboBox.Location = new System.Drawing.Point(55, 3);
            this.pathComboBox.Name = "pathComboBox";
            this.pathComboBox.Size = new System.Drawing.Size(400, 21);
            // 
            // typeCheckBox
            // 
            this.typeCheckBox.AutoSize = true;
            this.typeCheckBox.Location = new System.Drawing.Point(5, 273);
            this.typeCheckBox.Name = "typeCheckBox";
            this.typeCheckBox.Size = new System.Drawing.Size(15, 14);
            this.typeCheckBox.UseVisualStyleBackColor = true;
            // 
            // FilePickerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.typeCheckBox);
            this.Controls.Add(this.NewFolderButton);
            this.Controls.Add(this.RefreshButton);
            this.Controls.Add(this.loadingImage);
            this.Controls.Add(this.SearchBox);
            this.Controls.Add(this.pathComboBox);
            this.Controls.Add(this.ButtonBack);
            this.Controls.Add(this.HomeButton);
            this.Controls.Add(this.ItemListView);
            this.Name = "FilePickerControl";
            this.Size = new System.Drawing.Size(670, 341);
            ((System.ComponentModel.ISupportInitialize)(this.loadingImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
            SetControlTabOrder();
        }

        private void SetControlTabOrder()
        {
            // Focus is requested before tab indexes are set. The combo comes first in the tab
            // order, followed by the toolbar buttons, search parts, list and check box.
            pathComboBox.Focus();
            pathComboBox.TabIndex = 0;
            ButtonBack.TabIndex = 1;
            HomeButton.TabIndex = 2;
            RefreshButton.TabIndex = 3;
            NewFolderButton.TabIndex = 4;
            SearchBox.TabIndexSearchBox = 5;
            SearchBox.TabIndexSearchIcon = 6;
            // The search icon and reset icon share index 6, so their relative order comes from the
            // search box's own child order.
            SearchBox.TabIndexDeleteIcon = 6;
            ItemListView.TabIndex = 7;
            typeCheckBox.TabIndex = 8;
            // The search box container itself is not a tab stop. Its inner parts carry their own
            // indexes set above.
            SearchBox.TabStop = false;
            loadingImage.TabStop = false;
        }

        /// <summary>
        /// Typed delegates let Control.Invoke pass the scroll and focus flags to LoadDataToDisplay.
        /// </summary>
        private delegate void UpdateFilePickerDelegate(bool scrollTo, bool focusOnFirstElement);
        private delegate void UpdateUiDelegate();
    }

}
