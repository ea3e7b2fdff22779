/*
 * Shows a pick-only list of Box folders and draws each entry itself, as a 16x16 folder icon with
 * the folder's name beside it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Utils;
using Box.FileSharing;

namespace Box.Backstage.Forms
{
    public class FolderPathComboBoxControl : ComboBox
    {
        #region Construction
        public FolderPathComboBoxControl()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            DropDownStyle = ComboBoxStyle.DropDownList;
        }
        #endregion Construction
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {

            // Index is -1 when the control draws with no item, such as for an empty list, so there
            // is nothing to draw.
            if (e.Index >= 0)
            {
                e.DrawBackground();
                e.DrawFocusRectangle();

                // BoxFolder entries show their Name, and any other item falls back to its ToString
                // text.
                string name = (Items[e.Index] is BoxFolder) ? (Items[e.Index] as BoxFolder).Name : Items[e.Index].ToString();

                Image image = CommonFunctions.GetObject("_16x16_folder_private") as Image;
                if (image != null)
                {
                    e.Graphics.DrawImage(image, e.Bounds.Left, e.Bounds.Top);
                }
                // The text starts 18 pixels right of the item edge, which clears the 16-pixel
                // icon, and 2 pixels down.
                e.Graphics.DrawString(name, e.Font, new SolidBrush(e.ForeColor), e.Bounds.Left + 18, e.Bounds.Top + 2);

                base.OnDrawItem(e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        private IContainer components;
    }
}
