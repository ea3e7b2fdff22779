/*
 * Names the component a metric belongs to; each member's name is sent as office_app.
 */
namespace CalvaVan.Reporter
{
    public enum Component
    {
        Word,
        Excel,
        PowerPoint,
        Outlook,
        AutoUpgrade
    }
}
