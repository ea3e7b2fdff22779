using Box.FileSharing;
using Box.Backstage.Utils;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
	/// <summary>
	/// FolderPathComboBoxControl to display the folder path in file picker
	/// </summary>
	public class FolderPathComboBoxControl : ComboBox
	{
		private IContainer components;

		/// <summary>
		/// Constructor
		/// <remarks>
		/// Initialized Drawing mode to ownerdraw for showing the folder path & its icon
		/// </remarks>
		/// </summary>
		public FolderPathComboBoxControl()
		{
			// OwnerDrawFixed makes OnDrawItem run for every item, and DropDownList keeps the user
			// from typing a path.
			this.DrawMode = DrawMode.OwnerDrawFixed;
			this.DropDownStyle = ComboBoxStyle.DropDownList;
		}

		/// <summary>
		/// Override the <see cref="OnPaint"/> method in ComboBox to retain the border styles applied
		/// </summary>
		/// <param name="pe">PaintEventArgs has the graphics bounds</param>
		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint(pe);
		}

		/// <summary>
		/// Override the <see cref="OnDrawItem"/> to draw the folder path text and folder icon in the combo box
		/// </summary>
		/// <param name="e">DrawItemEventArgs has the graphics bounds</param>
		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			// Index is -1 when there is no item to draw, so skipping that case avoids indexing
			// Items with -1.
			if (e.Index >= 0)
			{
				e.DrawBackground();
				e.DrawFocusRectangle();

				// Never draw the item from the items list. Because, we add the items with BoxFolder object ToString() returns the
				// class full name. So changed it to render only the folder name.
				string folderName = (this.Items[e.Index] is BoxFolder) ? (this.Items[e.Index] as BoxFolder).Name : this.Items[e.Index].ToString();
				// Load the folder icon drawing purpose
				var imageObject = CommonFunctions.GetObject("_16x16_folder_private") as Image;
				if (imageObject != null)
				{
					e.Graphics.DrawImage(imageObject, e.Bounds.Left, e.Bounds.Top);
				}

				// The text starts 18 px from the left so it clears the 16x16 icon, and 2 px down
				// to line up with it.
				e.Graphics.DrawString(folderName,
				e.Font, new SolidBrush(e.ForeColor),
				e.Bounds.Left + 18, e.Bounds.Top + 2);

				// Call base drawing
				base.OnDrawItem(e);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new Container();
		}
	}
}
