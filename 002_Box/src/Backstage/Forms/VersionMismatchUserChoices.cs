/*
 * Choices a user can make on a version clash: merge, overwrite or cancel.
 */
namespace Box.Backstage.Forms
{
    public enum VersionMismatchUserChoices
    {
        Merge,
        Overwrite,
        Cancel
    }
}
