/*
 * Asks the user to merge, overwrite or cancel, reusing BoxMessageBox with relabelled buttons and
 * tooltips. After the dialog closes, UserChoice converts the result into a
 * VersionMismatchUserChoices value. The form starts in YesNoCancel mode; in OKCancel mode it shows
 * only Overwrite and Cancel.
 */
using System;
using System.Windows.Forms;

using Box.Backstage.Utils;

namespace Box.Backstage.Forms
{
    public class MergeDocumentsForm : BoxMessageBox
    {
        public MergeDocumentsForm()
            : base(MessageBoxButtons.YesNoCancel)
        {

        }

        protected override void SetButtonsText()
        {
            if (Buttons == MessageBoxButtons.OKCancel)
            {
                buttonThree.Text = CommonFunctions.GetString("FilePickerCancel");
                toolTip.SetToolTip(buttonThree, CommonFunctions.GetString("FilePickerCancel"));
                buttonTwo.Text = CommonFunctions.GetString("OverwriteButton");
                toolTip.SetToolTip(buttonTwo, CommonFunctions.GetString("OverwriteButtonTooltip"));
            }
            else if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                buttonOne.Text = CommonFunctions.GetString("MergeButton");
                toolTip.SetToolTip(buttonOne, CommonFunctions.GetString("MergeButtonTooltip"));
                buttonTwo.Text = CommonFunctions.GetString("OverwriteButton");
                toolTip.SetToolTip(buttonTwo, CommonFunctions.GetString("OverwriteButtonTooltip"));
                buttonThree.Text = CommonFunctions.GetString("FilePickerCancel");
                toolTip.SetToolTip(buttonThree, CommonFunctions.GetString("FilePickerCancel"));
            }
            else
            {
                // Any other Buttons value throws from SetButtonsText. Because that runs inside the
                // show method before the dialog appears, the exception reaches the show method's
                // caller.
                throw (new Exception("Invalid buttons used with merge dialog"));
            }
        }

        /// <summary>
        /// In YesNoCancel mode, Yes is the Merge button and No the Overwrite button; any other
        /// result maps to Cancel.
        /// </summary>
        public VersionMismatchUserChoices UserChoice()
        {
            if (DialogResult == DialogResult.Yes) return VersionMismatchUserChoices.Merge;
            if (DialogResult == DialogResult.No) return VersionMismatchUserChoices.Overwrite;
            return VersionMismatchUserChoices.Cancel;
        }
    }
}
