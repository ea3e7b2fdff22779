using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
    /// <summary>
    /// Extends the TextBox class to simulate a read-only Label control.
    /// Has a flat border style, colors set to those of a Label, does
    /// not have a caret, allows selection, and can span multiple lines.
    /// </summary>
    internal class ReadOnlyTextBox : TextBox
    {
        [DllImport("user32.dll", EntryPoint = "HideCaret")]
        private static extern bool HideCaret(IntPtr hWnd);

        /// <summary>
        /// Constructs a new instance of the ReadOnlyTextBox class.
        /// </summary>
        public ReadOnlyTextBox()
        {
            // UserPaint sends painting to OnPaint below instead of the native edit control.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.BorderStyle = BorderStyle.None;
            this.BackColor = SystemColors.Control;
            this.ReadOnly = true;
            this.Cursor = Cursors.Arrow;
        }

        #region Overrides

        /// <summary>
        /// Handles the TextChanged event. When the text changes, resize the control to fit.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnTextChanged(EventArgs e)
        {
            // Resizes to fit the text; MaximumSize limits the measurement and word wrap is used
            // only when Multiline.
            TextFormatFlags flags = this.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.Default;

            Size size = TextRenderer.MeasureText(this.Text, this.Font, this.MaximumSize, flags);

            this.Width = size.Width;
            this.Height = size.Height;

            base.OnTextChanged(e);
        }

        /// <summary>
        /// Handles the GotFocus event. When the text box receives focus, hide the caret.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnGotFocus(EventArgs e)
        {
            // Clearing the selection and hiding the caret on each focus keeps it looking like a
            // label.
            this.Select(0, 0);
            ReadOnlyTextBox.HideCaret(this.Handle);
            base.OnGotFocus(e);
        }
        #endregion

        /// <summary>
        /// Text is drawn again with TextRenderer so it matches the MeasureText size used above.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            TextFormatFlags flags = this.Multiline ? TextFormatFlags.WordBreak : TextFormatFlags.Default;

            TextRenderer.DrawText(e.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor, this.BackColor, flags);

            // if focused then trace a dashed border around text box control
            if (this.Focused)
            {
                ControlPaint.DrawBorder(e.Graphics, this.ClientRectangle, SystemColors.ActiveBorder, ButtonBorderStyle.Dashed);
            }
        }
    }
}
