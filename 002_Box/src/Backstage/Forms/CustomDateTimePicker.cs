using System.Windows.Forms;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// The date picker of the link expiry dialog.
    /// </summary>
    public class CustomDateTimePicker : DateTimePicker
    {
    }
}
