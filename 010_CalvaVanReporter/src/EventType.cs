/*
 * Kinds of event a metric reports; each metric sends its member name as event_type, except
 * UserActionMetric, which overwrites that field with the action text. Renaming a member changes
 * the text that is sent.
 */
namespace CalvaVan.Reporter
{
    public enum EventType
    {
        Startup,
        Upgrade,
        Runtime,
        Other,
        Unknown,
        Download,
        Upload,
        UserAction,
        Crash,
        UploadNewFile,
        LoginFlow,
        UpgradeError,
        MultipleInstallations,
        VersionMismatchRegistry,
        VersionMismatchInstallerDatabase,
        DeviceIdNew,
        DeviceIdChanged,
        DeviceIdError,
        DeviceIdNewerVersionFound,
        CloudDownloadError,
        CloudCreate,
        CloudUploadNewVersion,
        UploadFile,
        UploadFileFinished,
        UploadNewVersionFinished
    }
}
