/*
 * Holds the fixed values the add-in shares: service endpoints and help links, OAuth format
 * strings, cache and search limits, file and registry names, the field lists requested for items
 * and folders, the extensions each Office host accepts, and metric action names. Most members are
 * compile-time constants, but a few are computed when the class is first used, and AuthorizeUrl
 * rereads the registry on every access. HostExtension is chosen from the running host's name and
 * feeds both the recents file name and the allowed-extension dictionary.
 */
namespace Box.Backstage
{
    using System.Collections.Generic;
    internal static class Constants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Composite format string: slot 0 takes the client id and slot 1 the state value, both
        /// placed in the query string after response_type=code.
        /// </summary>
        public const string AuthorizationUrlString = "https://account.box.com/api/oauth2/authorize?response_type=code&client_id={0}&state={1}";
        /// <summary>
        /// The authorize page the sign-in forms open; the registry value AuthorizeURL replaces it.
        /// </summary>
        internal static string AuthorizeUrl => Utils.RegistryUtils.GetLocalMachineSubKeyValue(@"Software\Box\Box for Office", "AuthorizeURL", out string url) ? url : "https://account.box.com/api/oauth2/authorize";
        public const string RedirectUrlString = "https://www.box.com/";
        public const string SignUpUrl = "https://www.box.com/pricing/";
        internal static readonly string BOX_SUBMIT_A_REQUEST_URL = "https://support.box.com/anonymous_requests/new";
        internal static readonly string BOX_SUPPORT_URL = "https://support.box.com/";
        internal static readonly string BOX_WEB_URL = "https://support.box.com/hc/en-us/articles/360044196433-Box-for-Office-Integrations";
        public const string ItemLockedString = "access_denied_item_locked";
        public const string StorageExceededString = "storage_limit_exceeded";
        /// <summary>
        /// Format string whose slot 0 takes an item id to build that item's web link.
        /// </summary>
        public const string WebAppUrlScheme = "https://account.box.com/file/{0}";
        public const string BoxLinkHelp = "https://support.box.com/hc/en-us/articles/360044196433-Box-for-Office-Integrations#h_d1b47c15-5715-47c0-a0d4-baf214a1f916";
        public const string BoxForOfficeDownloadPage = "http://content.box.com/box-for-office-365";
        public const string RootFolderId = "0";
        public const string ZeroWidthSpace = "\u200B";
        public const int MinWidthLabel = 2;
        /// <summary>
        /// Computed once at type initialization as 2^10 × 100 = 1024 × 100 = 102400; it is a
        /// mutable static rather than a const, so an assignment anywhere changes it for every
        /// reader.
        /// </summary>
        public static double PreFlightLimit = (System.Math.Pow(2, 10) * 100);
        /// <summary>
        /// 360 minutes is six hours between cache checks.
        /// </summary>
        public const int CheckCacheIntervalMinutes = 360;
        public const double DaysToKeepFilesInCache = 7;
        public const string AppDataDirectory = "Box\\Box for Office";
        public const string UserSettingsSubKeyName = "Software\\Microsoft\\Office\\12.0\\User Settings\\Box.OutLook_AddIn";
        public const string SettingsMutex = "BoxOfficeSettingsMutex";
        public const string RefreshMutex = "BoxOfficeRefreshMutex";
        public const string SettingsFileName = "settings.xml";
        public const string SessionFileName = "session.xml";
        /// <summary>
        /// The default document extension of the host the add-in runs in.
        /// </summary>
        private static readonly string HostExtension = Utils.CommonFunctions.AppName() == "Excel" ? "xlsx" : Utils.CommonFunctions.AppName() == "Word" ? "docx" : "pptx";
        /// <summary>
        /// TrimEnd strips every trailing 'x': xlsx gives xlsRecents.xml, docx gives docRecents.xml
        /// and pptx gives pptRecents.xml, so each host keeps its own recents file.
        /// </summary>
        public static readonly string RecentsFileName = HostExtension.TrimEnd('x') + "Recents.xml";
        public const string FilesDirectory = "FilesFolder";
        public const string TempDirectory = "Temp";
        public const int MaxLocalRecentCount = 20;
        public const int MaxSearchResult = 300;
        public const int TimeToStartSearch = 500;
        public static List<string> SearchFields = new List<string>() { "name", "id", "modified_at", "has_collaborations", "owned_by", "parent", "size" };
        /// <summary>
        /// SearchFields plus shared_link and allowed_shared_link_access_levels, for requests that
        /// also need sharing state.
        /// </summary>
        public static List<string> SearchFieldsWithSharedLink = new List<string>() { "name", "id", "modified_at", "has_collaborations", "owned_by", "parent", "size", "shared_link", "allowed_shared_link_access_levels" };
        public static List<string> SearchFieldsExpanded = new List<string>() { "name", "id", "sha1", "shared_link" };
        public static List<string> ShareFields = new List<string>() { "name", "id", "shared_link", "allowed_shared_link_access_levels" };
        public static List<string> FolderFields = new List<string>() { "name", "id", "size", "modified_at", "has_collaborations", "owned_by" };
        /// <summary>
        /// FolderFields plus the same two shared-link fields, mirroring how
        /// SearchFieldsWithSharedLink extends SearchFields.
        /// </summary>
        public static List<string> FolderFieldsWithSharedLink = new List<string>() { "name", "id", "size", "modified_at", "has_collaborations", "owned_by", "shared_link", "allowed_shared_link_access_levels" };
        /// <summary>
        /// Holds a single key, the current host's default extension; its value is null, so only key
        /// lookups carry meaning.
        /// </summary>
        public static IDictionary<string, object> AllowedExtensions = new Dictionary<string, object>()
        {
            {HostExtension, null},
        };
        public static List<string> Fields = new List<string>() { "created_at", "name", "created_by", "parent" };

        // Extensions for each app and version
        public static HashSet<string> Word2013Extenstions = new HashSet<string>()
            {"doc", "docx", "docm", "xml", "htm", "html", "mht", "mhtml", "dotx", "dotm", "dot", "rtf", "txt", "odt", "wpd"};

        /// <summary>
        /// Matches the 2013 Word set except that it lists wps where the 2013 set lists wpd.
        /// </summary>
        public static HashSet<string> Word2010Extenstions = new HashSet<string>()
            {"doc", "docx", "docm", "xml", "htm", "html", "mht", "mhtml", "dotx", "dotm", "dot", "rtf", "txt", "odt", "wps"};

        public static HashSet<string> Excel2013Extenstions = new HashSet<string>()
            {
            "xlsx", "xlsm", "xlsm", "xlsb", "xlam", "xltx", "xltm", "xls", "xla", "xlt", "xlm", "xlw",
            "xml", "htm", "html", "mht", "mhtml",
            "prn", "txt", "csv",
            "odc", "udl", "mdb", "mde", "accdb", "accde", "dbc",
            "iqy", "dqy", "rqy", "oqy", "cub", "atom", "atomsvc",
            "iqy", "dqy", "oqy", "rqy",
            "dbf", "xll",
            "xlb", "slk", "dif", "xlk", "back", "ods"
            };

        /// <summary>
        /// Smaller than the 2013 Excel set: it lacks many of that set's connection, query and
        /// database extensions, and adds xps, which the 2013 set does not list.
        /// </summary>
        public static HashSet<string> Excel2010Extenstions = new HashSet<string>()
            {
            "xps", "xml", "xlw", "xltx", "xltm", "xlt", "xlsx", "xlsm", "xlsb", "xls", "xlam", "xla", "txt", "slk", "prn", "ods", "mht",
            "mhtml", "htm", "html", "dif", "dbf", "csv"
            };

        public static HashSet<string> Ppt2013Extenstions = new HashSet<string>() { "pptx","ppt","pptm","ppsx","pps","ppsm","potx","pot","potm","odp","xml","htm","html","mht","mhtml","thmx","txt","rtf","doc","wpd","docx","docm","ppam","ppa"};
        /// <summary>
        /// Lists the same extensions as the 2013 PowerPoint set.
        /// </summary>
        public static HashSet<string> Ppt2010Extenstions = new HashSet<string>() { "pptx", "ppt", "pptm", "ppsx", "pps", "ppsm", "potx", "pot", "potm", "odp", "xml", "htm", "html", "mht", "mhtml", "thmx", "txt", "rtf", "doc", "wpd", "docx","docm","ppam","ppa" };
        /// <summary>
        /// Equals the fallback HostExtension picks for hosts other than Excel and Word.
        /// </summary>
        public const string DefaultExtension = "pptx";
        public const int MaxRecentsToFetch = 300;

        // Metrics action names
        public const string ActionRecentFileClick = "FileOpenRecentButtonClicked";
        public const string ActionViewOnBoxClick = "ViewOnBoxRibbonButton";
        public const string ActionShareClick = "ShareFromBoxRibbonButton";
        public const string ActionSaveToBoxClick = "SaveToBoxRibbonButton";
        /// <summary>
        /// Each shared-link action has two names here, one ending in ButtonClicked and one ending
        /// in MenuButton.
        /// </summary>
        public const string ActionCopyToClipboard = "CopySharedLinkButtonClicked";
        public const string ActionCopyToClipboardMenu = "CopySharedLinkMenuButton";
        public const string ActionChangePermissions = "AllowDownloadButtonClicked";
        public const string ActionChangePermissionsMenu = "AllowDownloadMenuButton";
        public const string ActionEmailSharedLink = "EmailSharedLinkButtonClicked";
        public const string ActionEmailSharedLinkMenu = "EmailSharedLinkMenuButton";
        public const string ActionURLSharedLink = "URLSharedLinkButtonClicked";
        public const string ActionURLSharedLinkMenu = "URLSharedLinkMenuButton";
        public const string ActionSetExpiration = "SetExpirationButtonClicked";
        public const string ActionSetExpirationMenu = "SetExpirationMenuButton";
    }
}
