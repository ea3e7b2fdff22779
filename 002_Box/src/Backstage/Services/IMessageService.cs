/*
 * Contract for showing a modal message with a given button set, whose text is chosen by resource
 * ids plus up to four optional string arguments, one overload also taking a title; it returns the
 * DialogResult of the user's choice.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace Box.Backstage.Services
{
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Although some implementations require the parameter -- this interface does not enforce that")]
    public interface IMessageService
    {
        DialogResult ShowDialog(MessageBoxButtons buttons, string formatResourceId, string arg0 = null, string arg1 = null, string arg2 = null, string arg3 = null);
        DialogResult ShowDialogWithTitle(MessageBoxButtons buttons, string titleResourceId, string formatResourceId, string arg0 = null, string arg1 = null, string arg2 = null, string arg3 =null);
    }
}
