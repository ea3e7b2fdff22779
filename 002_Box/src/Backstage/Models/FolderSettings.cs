/*
 * Whether a default folder is used or a folder is picked each time.
 */
namespace Box.Backstage.Models
{
    public enum FolderSettings
    {
        DefaultSpecified,
        CustomEachTime,
    }
}
