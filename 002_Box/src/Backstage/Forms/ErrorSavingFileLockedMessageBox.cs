/*
 * Offers Unlock, Save As and Cancel when a save fails because the file is locked, reusing the
 * three-button YesNoCancel layout of BoxMessageBox with its own labels and tooltips. After the
 * dialog closes, UserChoice converts the DialogResult set by the base click handlers into a
 * UserChoices value.
 */
using System.Windows.Forms;

using Box.Backstage.Utils;

namespace Box.Backstage.Forms
{
    internal class ErrorSavingFileLockedMessageBox : BoxMessageBox
    {
        public enum UserChoices
        {
            Unlock,
            SaveAs,
            Cancel
        }

        public ErrorSavingFileLockedMessageBox()
            : base(MessageBoxButtons.YesNoCancel)
        {
        }

        protected override void SetButtonsText()
        {
            buttonOne.Text = CommonFunctions.GetString("ErrorSavingFileLockedUnlockButton");
            toolTip.SetToolTip(buttonOne, CommonFunctions.GetString("ErrorSavingFileLockedUnlockButtonTooltip"));
            buttonTwo.Text = CommonFunctions.GetString("ErrorSavingFileLockedSaveAsButton");
            toolTip.SetToolTip(buttonTwo, CommonFunctions.GetString("ErrorSavingFileLockedSaveAsButtonTooltip"));
            buttonThree.Text = CommonFunctions.GetString("FilePickerCancel");
            toolTip.SetToolTip(buttonThree, CommonFunctions.GetString("FilePickerCancel"));
        }

        /// <summary>
        /// Yes comes from the leftmost button (Unlock) and No from the middle one (Save As); any
        /// other result, including the initial None, counts as Cancel.
        /// </summary>
        public UserChoices UserChoice()
        {
            if (DialogResult == DialogResult.Yes)
            {
                return UserChoices.Unlock;
            }

            if (DialogResult == DialogResult.No)
            {
                return UserChoices.SaveAs;
            }

            return UserChoices.Cancel;
        }
    }
}
