/*
 * Builds a new BoxMessageBox for each request with the requested buttons and shows it through its
 * invoke helpers, passing a format resource id, an optional title resource id and up to four
 * format arguments, then returns the resulting DialogResult.
 */
using System.Windows.Forms;
using Box.Backstage.Forms;

namespace Box.Backstage.Services
{
    public class MessageService : IMessageService
    {
        public DialogResult ShowDialog(MessageBoxButtons buttons, string formatResourceId, string arg0 = null, string arg1 = null, string arg2 = null, string arg3 = null)
        {
            // A fresh box is made on every call, so no state is shared between dialogs.
            var messageBox = new BoxMessageBox { Buttons =  buttons };
            return messageBox.ShowDialogWithInvoke(formatResourceId, arg0, arg1, arg2, arg3);
        }

        public DialogResult ShowDialogWithTitle(MessageBoxButtons buttons, string titleResourceId, string formatResourceId,
            string arg0 = null, string arg1 = null, string arg2 = null, string arg3 = null)
        {
            var messageBox = new BoxMessageBox { Buttons = buttons };
            return messageBox.ShowDialogWithTitleAndInvoke(titleResourceId, formatResourceId, arg0, arg1, arg2, arg3);
        }
    }
}
