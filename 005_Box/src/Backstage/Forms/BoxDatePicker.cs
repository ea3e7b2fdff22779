/*
 * Shows a small modal dialog for choosing a link expiry date. The constructor builds the controls,
 * applies localized text, limits choices to tomorrow or later and optionally preselects a date. OK
 * writes the chosen date into the shared view manager's NewExpiryDate and closes with
 * DialogResult.OK. Cancel closes with DialogResult.Cancel and leaves NewExpiryDate unchanged.
 * Every close, including from the title bar, calls the add-in's Subscribe.
 */
using Box.Backstage.Utils;
using Box.OutLook_AddIn;
using Box.Backstage.Managers;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
	/// <summary>
	/// Class represents the form shown to user to select dates for link expiry.
	/// </summary>
	/// <seealso cref="System.Windows.Forms.Form" />
	public class BoxDatePicker : Form
	{
		/// <summary>
		/// Receives the chosen date, and only when OK is clicked.
		/// </summary>
		ShareViewManagerBase _shareViewModel;
		private IContainer components;
		private MonthCalendar monthCalendar1;
		private CustomDateTimePicker datePicker;
		private Button okButton;
		private Button cancelButton;

		public BoxDatePicker(ShareViewManagerBase shareViewModel, DateTime? currentSelection = null)
		{
			InitializeComponent();
			this.InitializeResources();
			this._shareViewModel = shareViewModel;

			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			// This overrides the fixed minimum set in InitializeComponent, so it has to run after
			// that call; if it is now 3:15 PM on a given day, MinDate becomes midnight at the
			// start of the next day.
			this.datePicker.MinDate = DateTime.Now.AddDays(1).Date;
			// Sets the accessible name once for the starting value, because ValueChanged is not
			// wired up until the next line.
			this.datePicker.AccessibleName = string.Format(CommonFunctions.GetString("YourLinkExpiresLabel"), this.datePicker.Value.ToShortDateString());
			this.datePicker.ValueChanged += new EventHandler(this.DatePicker_ValueChanged);
			if (currentSelection.HasValue)
			{
				// This runs after ValueChanged is wired, so a preselected date that differs from
				// the current value also updates the accessible name.
				this.datePicker.Value = currentSelection.Value;
			}
			this.FormClosing += new FormClosingEventHandler(this.BoxDatePicker_FormClosing);
		}

		private void DatePicker_ValueChanged(object sender, EventArgs e)
		{
			this.datePicker.AccessibleName = string.Format(CommonFunctions.GetString("YourLinkExpiresLabel"), this.datePicker.Value.ToShortDateString());
		}

		private void BoxDatePicker_FormClosing(object sender, FormClosingEventArgs e)
		{
			// FormClosing fires for OK, Cancel and the window's close button alike, so Subscribe
			// runs however the dialog ends.
			Globals.ThisAddIn.Subscribe();
		}

		/// <summary>
		/// Handles the Click event of the cancelButton control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void cancelButton_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		/// <summary>
		/// Handles the Click event of the okButton control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void okButton_Click(object sender, EventArgs e)
		{
			// The value is stored before closing, so the caller can read it once ShowDialog
			// returns OK.
			this._shareViewModel.NewExpiryDate = this.datePicker.Value;
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		/// <summary>
		/// Initializes the resources with localised resource strings.
		/// </summary>
		private void InitializeResources()
		{
			this.Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
			okButton.Text = CommonFunctions.GetString("OkButton");
			cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
			this.Text = CommonFunctions.GetString("ApplicationName");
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
			this.monthCalendar1 = new MonthCalendar();
			this.datePicker = new CustomDateTimePicker();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();
			// 
			// datePicker
			// 
			this.datePicker.Location = new System.Drawing.Point(3, 3);
			this.datePicker.Margin = new Padding(3, 3, 3, 9);
			this.datePicker.MaximumSize = new System.Drawing.Size(227, 50);
			this.datePicker.MinDate = new DateTime(2014, 8, 1, 0, 0, 0, 0);
			this.datePicker.MinimumSize = new System.Drawing.Size(227, 30);
			this.datePicker.Name = "datePicker";
			this.datePicker.TabIndex = 1;
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(41, 45);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(123, 45);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// BoxDatePicker
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSize = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.ClientSize = new System.Drawing.Size(230, 75);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.datePicker);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "BoxDatePicker";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
	}
}
