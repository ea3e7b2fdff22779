/*
 * Shows text like a label but keeps it selectable: no border, read-only, no caret, and its own
 * painting. The control resizes itself to fit its text.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
	internal class ReadOnlyTextBox : TextBox
	{
		public ReadOnlyTextBox()
		{
			// UserPaint sends drawing through OnPaint, where TextRenderer draws the text.
			this.SetStyle(ControlStyles.UserPaint, true);
			this.BorderStyle = BorderStyle.None;
			this.BackColor = SystemColors.Control;
			this.ReadOnly = true;
			this.Cursor = Cursors.Arrow;
		}

		// Make the textbox automatically resize to fit the text

		protected override void OnTextChanged(EventArgs e)
		{
			TextFormatFlags tff = TextFormatFlags.Default;

			if (this.Multiline == true)
			{
				tff = TextFormatFlags.WordBreak;
			}
			// Measures with the same flags OnPaint uses, so the control's size matches the text it
			// draws.
			Size tx = TextRenderer.MeasureText(this.Text, this.Font, this.MaximumSize, tff);

			this.Width = tx.Width;
			this.Height = tx.Height;
			base.OnTextChanged(e);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			// Eliminate caret
			this.Select(0, 0);
			// Selecting (0,0) first collapses any selection, and HideCaret then removes the
			// blinking cursor.
			HideCaret(this.Handle);
			base.OnGotFocus(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			TextFormatFlags tff = TextFormatFlags.Default;

			if (this.Multiline == true)
			{
				tff = TextFormatFlags.WordBreak;
			}
			TextRenderer.DrawText(e.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor, this.BackColor, tff);

			// Draw a dashed border when the control has the focus
			if (this.Focused == true)
			{
				// With no border and no caret, this dashed outline is the only sign that the
				// control has focus.
				ControlPaint.DrawBorder(e.Graphics, this.ClientRectangle, SystemColors.ActiveBorder, ButtonBorderStyle.Dashed);
			}
		}
		[DllImport("user32.dll")]
		static extern bool HideCaret(IntPtr hWnd);
	}
}
