namespace Box.Backstage.Managers
{
    using Box.FileSharing;

    /// <summary>
    /// A shared link access type with the text shown for it.
    /// </summary>
    public interface IAccessTypeWithLabel
    {
        BoxSharedLinkAccessType AccessType { get; set; }

        string AccessLabel { get; set; }
    }
}
