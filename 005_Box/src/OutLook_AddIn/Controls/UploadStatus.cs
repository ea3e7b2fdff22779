namespace Box.OutLook_AddIn.Controls
{
    /// <summary>
    /// Where one attachment upload stands; Starting and Uploading count as pending.
    /// </summary>
    public enum UploadStatus
    {
        Starting,
        Uploading,
        CreatingLink,
        Complete,
        Canceled,
        Exception
    }
}
