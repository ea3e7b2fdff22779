/*
 * Shows an OKCancel message box with Exit Without Unlocking and Cancel buttons, which code can
 * close early through OnUnlockSuccedded to record success. FinalResult ranks a recorded success
 * first, then an OK result as exiting without unlocking, and anything else as Cancel.
 */
using System.Windows.Forms;

using Box.Backstage.Utils;

namespace Box.Backstage.Forms
{
    public class UnlockingMessageBox : BoxMessageBox
    {
        public enum Result
        {
            UnlockSuccedded,
            ExitWithoutUnlocking,
            Cancel
        }

        private bool _unlockSuccedded;

        public UnlockingMessageBox()
            : base(MessageBoxButtons.OKCancel)
        {
            _unlockSuccedded = false;
        }

        protected override void SetButtonsText()
        {
            buttonTwo.Text = CommonFunctions.GetString("UnlockingExitWithoutUnlockingButton");
            buttonThree.Text = CommonFunctions.GetString("FilePickerCancel");
        }

        public Result FinalResult()
        {
            // Success wins even though the Close in OnUnlockSuccedded sets no DialogResult, which
            // would otherwise read as Cancel below.
            if (_unlockSuccedded) return Result.UnlockSuccedded;

            if (DialogResult != DialogResult.OK)
            {
                return Result.Cancel;
            }

            return Result.ExitWithoutUnlocking;
        }

        public void OnUnlockSuccedded()
        {
            _unlockSuccedded = true;
            Close();
        }
    }
}
