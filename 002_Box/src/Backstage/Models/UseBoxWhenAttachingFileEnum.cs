/*
 * Three-way preference for using the service when attaching: ask each time, always or never.
 */
namespace Box.Backstage.Models
{
    public enum UseBoxWhenAttachingFileEnum
    {
        AskEachTime,
        Always,
        Never
    }
}
