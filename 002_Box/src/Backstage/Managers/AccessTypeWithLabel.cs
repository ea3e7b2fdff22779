/*
 * Holds a shared-link access type paired with its display label.
 */
namespace Box.Backstage.Managers
{
    using Box.FileSharing;

    public class AccessTypeWithLabel: IAccessTypeWithLabel
    {
        public BoxSharedLinkAccessType AccessType { get; set; }

        public string AccessLabel { get; set; }
    }
}
