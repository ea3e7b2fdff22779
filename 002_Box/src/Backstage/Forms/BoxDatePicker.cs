/*
 * Shows a small modal dialog for choosing a link expiry date no earlier than tomorrow, optionally
 * seeded with a current selection. The OK handler writes the chosen date into the
 * ShareViewManagerBase passed to the constructor and closes with OK. Cancel closes without
 * touching it, so callers should read NewExpiryDate only after an OK result. The picker's
 * accessible name is kept in step with its value.
 */
using System;
using System.Windows.Forms;

using Box.Backstage.Utils;
using Box.Backstage.Managers;

namespace Box.Backstage.Forms
{
  public class BoxDatePicker : Form
  {
    private ShareViewManagerBase _shareViewModel;
    private System.ComponentModel.IContainer components;
    private MonthCalendar monthCalendar1;
    private CustomDateTimePicker datePicker;
    private Button okButton;
    private Button cancelButton;

    public BoxDatePicker(ShareViewManagerBase shareViewModel, DateTime? currentSelection = null)
    {
      InitializeComponent();
      InitializeResources();

      _shareViewModel = shareViewModel;

      okButton.Click += okButton_Click;
      cancelButton.Click += cancelButton_Click;

      // MinDate is tomorrow at midnight, rebuilt from year, month and day so the time part is
      // dropped: a call on day 5 at 15:30 gives day 6 at 00:00.
      var tomorrow = DateTime.Now.AddDays(1);
      datePicker.MinDate = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day);
      datePicker.AccessibleName = string.Format(CommonFunctions.GetString("YourLinkExpiresLabel"), datePicker.Value.ToShortDateString());

      // The handler is attached before the seed value is applied, so a seeded date also refreshes
      // the accessible name set just above.
      datePicker.ValueChanged += DatePicker_ValueChanged;
      // A null selection, or one earlier than tomorrow's midnight, is ignored and the picker keeps
      // its own value.
      if (currentSelection != null && currentSelection >= datePicker.MinDate)
      {
        datePicker.Value = (DateTime) currentSelection;
      }

      FormClosing += BoxDatePicker_FormClosing;
    }

    private void DatePicker_ValueChanged(object sender, EventArgs e)
    {
      datePicker.AccessibleName = string.Format(CommonFunctions.GetString("YourLinkExpiresLabel"), datePicker.Value.ToShortDateString());
    }

    private void BoxDatePicker_FormClosing(object sender, FormClosingEventArgs e)
    {
    }

    private void cancelButton_Click(object sender, EventArgs e)
    {
      DialogResult = DialogResult.Cancel;
      Close();
    }

    private void okButton_Click(object sender, EventArgs e)
    {
      _shareViewModel.NewExpiryDate = datePicker.Value;
      DialogResult = DialogResult.OK;
      Close();
    }

    private void InitializeResources()
    {
      Icon = CommonFunctions.GetObject("share_from_box1") as System.Drawing.Icon;
      okButton.Text = CommonFunctions.GetString("OkButton");
      cancelButton.Text = CommonFunctions.GetString("FilePickerCancel");
      Text = CommonFunctions.GetString("ApplicationName");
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
      monthCalendar1 = new MonthCalendar();
      datePicker = new CustomDateTimePicker();
      okButton = new Button();
      cancelButton = new Button();
      SuspendLayout();
      // datePicker
      datePicker.Location = new System.Drawing.Point(3, 3);
      datePicker.Margin = new Padding(3, 3, 3, 9);
      datePicker.MaximumSize = new System.Drawing.Size(227, 50);
      datePicker.MinDate = new DateTime(2014, 8, 1, 0, 0, 0, 0);
      datePicker.MinimumSize = new System.Drawing.Size(227, 30);
      datePicker.Name = "datePicker";
      datePicker.TabIndex = 1;
      // okButton
      okButton.Location = new System.Drawing.Point(41, 45);
      okButton.Name = "okButton";
      okButton.Size = new System.Drawing.Size(75, 23);
      okButton.TabIndex = 2;
      okButton.UseVisualStyleBackColor = true;
      // cancelButton
      cancelButton.Location = new System.Drawing.Point(123, 45);
      cancelButton.Name = "cancelButton";
      cancelButton.Size = new System.Drawing.Size(75, 23);
      cancelButton.TabIndex = 3;
      cancelButton.UseVisualStyleBackColor = true;
      // BoxDatePicker
      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      ClientSize = new System.Drawing.Size(230, 75);
      Controls.Add(cancelButton);
      Controls.Add(okButton);
      Controls.Add(datePicker);
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      Name = "BoxDatePicker";
      StartPosition = FormStartPosition.CenterScreen;
      ResumeLayout(false);
    }

    #endregion
  }
}
