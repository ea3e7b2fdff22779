/*
 * Provides a modal message box with up to three buttons whose text, visibility and returned
 * DialogResult follow the Buttons setting; subclasses relabel the buttons by overriding
 * SetButtonsText. A caller sets Buttons and then calls a show method. That method moves to the UI
 * thread if needed, fills the title and body from resource ids, shows and labels the buttons,
 * sizes the form through OnResize and shows it owned by the current foreground window. The click
 * handlers turn the pressed button into a DialogResult that depends on Buttons, then close the
 * form.
 */
using System;
using System.Windows.Forms;

using Box.Backstage.Utils;

namespace Box.Backstage.Forms
{
    public class BoxMessageBox : Form
    {
        protected ToolTip toolTip;
        private System.ComponentModel.IContainer components;
        private ReadOnlyTextBox label1;
        protected Button buttonOne;
        protected Button buttonTwo;
        protected Button buttonThree;

        /// <summary>
        /// Matches the show method's signature so the call can be handed to Control.Invoke when
        /// made off the UI thread.
        /// </summary>
        private delegate DialogResult ShowDialogWithInvokeDelegate(string titleResourceId,
                                                                   string formatResourceId,
                                                                   string arg0,
                                                                   string arg1,
                                                                   string arg2,
                                                                   string arg3);

        public BoxMessageBox()
        {
            InitializeComponent();
            InitializeResources();

            buttonOne.Click += buttonOne_Click;
            buttonThree.Click += buttonThree_Click;
            buttonTwo.Click += buttonTwo_Click;
        }

        public BoxMessageBox(MessageBoxButtons buttons) : this()
        {
            Buttons = buttons;
            buttonOne.Click += buttonOne_Click;
            buttonThree.Click += buttonThree_Click;
            buttonTwo.Click += buttonTwo_Click;
        }

        /// <summary>
        /// Read by every click, text, visibility and layout step: buttonThree sits at the right,
        /// buttonTwo to its left, and buttonOne, further left, is shown only for YesNoCancel.
        /// </summary>
        public MessageBoxButtons Buttons { get; set; }

        /// <summary>
        /// Create and display message dialog using formatString and repleace variables {0}, {1}, etc.
        /// This is meant to be run on UI thread
        /// </summary>
        /// <param name="titleResourceId">Resource ID for the message box title</param>
        /// <param name="formatResourceId">Resource ID for the message box body</param>
        /// <param name="arg0">Replaces {0} in formatString</param>
        /// <returns>DialogResult of message box</returns>
        public DialogResult ShowDialogWithTitleAndInvoke(string titleResourceId,
                                                         string formatResourceId,
                                                         string arg0 = null,
                                                         string arg1 = null,
                                                         string arg2 = null,
                                                         string arg3 = null)
        {
            // Off the UI thread the method re-enters itself through Invoke with the same arguments
            // and returns the result produced on the UI thread.
            if (InvokeRequired)
            {
                var d = new ShowDialogWithInvokeDelegate(ShowDialogWithTitleAndInvoke);
                return (DialogResult) Invoke(d, new object[] {titleResourceId, formatResourceId, arg0, arg1, arg2, arg3});
            }
            CommonFunctions.SetThreadCulture();
            Text = CommonFunctions.GetString(titleResourceId);
            // Unused arguments stay null, which String.Format renders as empty text, so a body
            // containing only {0} can be shown with just arg0.
            label1.Text = String.Format(CommonFunctions.GetString(formatResourceId), arg0, arg1, arg2, arg3);
            // Visibility and text must be set before OnResize, because OnResize measures the
            // buttons and the label to size the form.
            SetButtonsVisibility();
            SetButtonsText();
            OnResize(null);

            // ShowDialog blocks until a click handler closes the form; the owner is whichever
            // window is active when the handle is read.
            return ShowDialog(ForegroundWindow.Instance);
        }

        /// <summary>
        /// Create and display message dialog using formatString and repleace variables {0}, {1}, etc.
        /// This is meant to be run on UI thread
        /// </summary>
        /// <param name="formatResourceId">Resource ID for the message box body</param>
        /// <param name="arg0">Replaces {0} in formatString</param>
        /// <returns>DialogResult of message box</returns>
        public DialogResult ShowDialogWithInvoke(string formatResourceId,
                                                 string arg0 = null,
                                                 string arg1 = null,
                                                 string arg2 = null,
                                                 string arg3 = null)
        {
            return ShowDialogWithTitleAndInvoke("ApplicationName", formatResourceId, arg0, arg1, arg2, arg3);
        }

        /// <summary>
        /// buttonOne is visible only for YesNoCancel, where it means Yes; for any other setting
        /// this handler sets no result before closing.
        /// </summary>
        private void buttonOne_Click(object sender, EventArgs e)
        {
            if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                DialogResult = DialogResult.Yes;
            }
            Close();
        }

        /// <summary>
        /// buttonTwo maps to OK in OKCancel, Yes in YesNo and No in YesNoCancel; with OK alone it
        /// is hidden.
        /// </summary>
        private void buttonTwo_Click(object sender, EventArgs e)
        {
            if (Buttons == MessageBoxButtons.OKCancel)
            {
                DialogResult = DialogResult.OK;
            }
            else if (Buttons == MessageBoxButtons.YesNo)
            {
                DialogResult = DialogResult.Yes;
            }
            else if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                DialogResult = DialogResult.No;
            }
            Close();
        }

        /// <summary>
        /// buttonThree is the only button shown for OK. It gives OK, Cancel, No or Cancel for OK,
        /// OKCancel, YesNo and YesNoCancel respectively.
        /// </summary>
        private void buttonThree_Click(object sender, EventArgs e)
        {
            if (Buttons == MessageBoxButtons.OK)
            {
                DialogResult = DialogResult.OK;
            }
            else if (Buttons == MessageBoxButtons.OKCancel)
            {
                DialogResult = DialogResult.Cancel;
            }
            else if (Buttons == MessageBoxButtons.YesNo)
            {
                DialogResult = DialogResult.No;
            }
            else if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                DialogResult = DialogResult.Cancel;
            }
            Close();
        }

        /// <summary>
        /// Virtual so subclasses can relabel the buttons. The base version uses the standard OK,
        /// Cancel, Yes and No strings that match the results set by the click handlers.
        /// </summary>
        protected virtual void SetButtonsText()
        {
            if (Buttons == MessageBoxButtons.OK)
            {
                buttonThree.Text = CommonFunctions.GetString("OkButton");
            }
            else if (Buttons == MessageBoxButtons.OKCancel)
            {
                buttonThree.Text = CommonFunctions.GetString("FilePickerCancel");
                buttonTwo.Text = CommonFunctions.GetString("OkButton");
            }
            else if (Buttons == MessageBoxButtons.YesNo)
            {
                buttonThree.Text = CommonFunctions.GetString("MessageBoxNo");
                buttonTwo.Text = CommonFunctions.GetString("MessageBoxYes");
            }
            else if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                buttonOne.Text = CommonFunctions.GetString("MessageBoxYes");
                buttonTwo.Text = CommonFunctions.GetString("MessageBoxNo");
                buttonThree.Text = CommonFunctions.GetString("FilePickerCancel");
            }
        }

        /// <summary>
        /// Shows one, two or three buttons counted from the right; for Buttons values outside these
        /// four cases the designer visibility is left as it is.
        /// </summary>
        private void SetButtonsVisibility()
        {
            if (Buttons == MessageBoxButtons.OK)
            {
                buttonThree.Visible = true;
                buttonOne.Visible = false;
                buttonTwo.Visible = false;
            }
            else if (Buttons == MessageBoxButtons.OKCancel)
            {
                buttonOne.Visible = false;
                buttonThree.Visible = true;
                buttonTwo.Visible = true;
            }
            else if (Buttons == MessageBoxButtons.YesNo)
            {
                buttonOne.Visible = false;
                buttonThree.Visible = true;
                buttonTwo.Visible = true;
            }
            else if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                buttonOne.Visible = true;
                buttonThree.Visible = true;
                buttonTwo.Visible = true;
            }
        }

        /// <summary>
        /// Computes a fixed form size from the label and the buttons, then pins the buttons to the
        /// bottom-right corner. The show method also calls this with a null argument before the
        /// dialog appears.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Each span is a control's size plus its margin on both sides; with the designer's
            // 4-pixel margins and 75-by-23 buttons, each button span is 83 and minButtonHeight is
            // 31.
            int leftWidth = 2*buttonOne.Margin.Left + buttonOne.Width;
            int rightWidth = 2*buttonTwo.Margin.Left + buttonTwo.Width;
            int otherWidth = 2*buttonThree.Margin.Left + buttonThree.Width;
            int messageWidth = 2*label1.Margin.Left + label1.Width;
            int minButtonHeight = 2*buttonTwo.Margin.Top + buttonTwo.Height;
            int messageHeight = 2*label1.Margin.Top + label1.Height;
            // Only YesNoCancel counts buttonOne, so with the designer sizes three buttons need 249
            // and two need 166.
            int buttonsWidth = Buttons == MessageBoxButtons.YesNoCancel
                                    ? leftWidth + rightWidth + otherWidth
                                    : rightWidth + otherWidth;

            // With the label at top 13 and 150 high (span 158), the height is 13 + 158 + 2×31 + 4
            // = 237.
            int newHeight = label1.Top + messageHeight + 2*minButtonHeight + Margin.Bottom;
            // CommonFunctions.Max receives the label span plus its left offset on both sides, the
            // button row width and 400. With a 400-wide label at left 13 these are 434, 249 and
            // 400, and the form's right margin is added to the result.
            var newWidth = CommonFunctions.Max(2*label1.Left + messageWidth, buttonsWidth, 400) + Margin.Right;

            // Setting the minimum and maximum to the same size keeps the user from resizing the
            // dialog.
            Size = new System.Drawing.Size(newWidth, newHeight);
            MaximumSize = new System.Drawing.Size(newWidth, newHeight);
            MinimumSize = new System.Drawing.Size(newWidth, newHeight);

            // buttonThree is placed 10 pixels in from the bottom-right corner, and each further
            // button sits 10 pixels to the left of the previous one on the same row.
            buttonThree.Location = new System.Drawing.Point(ClientSize.Width - buttonThree.Width - 10,
                                                            ClientSize.Height - buttonThree.Height - 10);
            buttonTwo.Location = new System.Drawing.Point(buttonThree.Location.X - buttonTwo.Width - 10,
                                                          buttonThree.Location.Y);
            if (Buttons == MessageBoxButtons.YesNoCancel)
            {
                buttonOne.Location = new System.Drawing.Point(buttonTwo.Location.X - buttonOne.Width - 10,
                                                              buttonTwo.Location.Y);
            }
        }

        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
        }

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            label1 = new ReadOnlyTextBox();
            buttonOne = new Button();
            buttonTwo = new Button();
            buttonThree = new Button();
            components.Add(buttonThree);
            components.Add(buttonTwo);
            components.Add(buttonOne);
            toolTip = new ToolTip(components);
            SuspendLayout();
            // label1
            label1.AccessibleRole = AccessibleRole.StaticText;
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(13, 13);
            label1.Margin = new Padding(4);
            label1.MaximumSize = new System.Drawing.Size(400, 150);
            label1.Multiline = true;
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(400, 150);
            label1.TabIndex = 3;
            label1.TabStop = true;
            label1.Text = "label1";
            label1.WordWrap = true;
            // buttonOne
            buttonOne.AutoSize = true;
            buttonOne.Location = new System.Drawing.Point(368, 101);
            buttonOne.Margin = new Padding(4);
            buttonOne.Name = "buttonOne";
            buttonOne.Size = new System.Drawing.Size(75, 23);
            buttonOne.TabIndex = 0;
            buttonOne.UseVisualStyleBackColor = true;
            // buttonTwo
            buttonTwo.AutoSize = true;
            buttonTwo.Location = new System.Drawing.Point(368, 101);
            buttonTwo.Margin = new Padding(4);
            buttonTwo.Name = "buttonRight";
            buttonTwo.Size = new System.Drawing.Size(75, 23);
            buttonTwo.TabIndex = 1;
            buttonTwo.UseVisualStyleBackColor = true;
            // buttonThree
            buttonThree.AutoSize = true;
            buttonThree.Location = new System.Drawing.Point(287, 101);
            buttonThree.Margin = new Padding(4);
            buttonThree.Name = "buttonLeft";
            buttonThree.Size = new System.Drawing.Size(75, 23);
            buttonThree.TabIndex = 2;
            buttonThree.UseVisualStyleBackColor = true;
            // BoxMessageBox
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            ClientSize = new System.Drawing.Size(451, 133);
            Controls.Add(buttonOne);
            Controls.Add(buttonThree);
            Controls.Add(buttonTwo);
            Controls.Add(label1);
            Margin = new Padding(4, 4, 4, 4);
            Name = "BoxMessageBox";
            StartPosition = FormStartPosition.CenterParent;
            Text = "BoxMessageBox";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
