using Box.Backstage.Managers;
using Box.Backstage.Utils;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Box.Backstage.Forms
{
	/// <summary>
	/// A combo search box which will have SearchBox and two Ok and Cancel buttons.
	/// </summary>
	public class SearchBoxControl : Control
	{
		private IContainer components;
		private TextBox SearchTextBox;
		private Button SearchIcon;
		private Button DeleteIcon;

		/// <summary>
		/// Occurs when [execute search started].
		/// </summary>
		public event EventHandler ExecuteSearchStarted;

		/// <summary>
		/// Occurs when [search canceled].
		/// </summary>
		public event EventHandler SearchCanceled;

		/// <summary>
		/// The timer
		/// </summary>
		private Timer timer = new Timer();

		/// <summary>
		/// Initializes a new instance of the <see cref="SearchBoxControl"/> class.
		/// Initialized timer and register the events for Search, KeyPress.
		/// </summary>
		public SearchBoxControl()
		{
			InitializeComponent();
			SearchTextBox.TextChanged += new EventHandler(this.SearchTextBox_TextChanged);
			SearchTextBox.KeyDown += new KeyEventHandler(this.SearchTextBox_KeyDown);
			DeleteIcon.Click += new EventHandler(this.DeleteIcon_Click);
			// Debounce: each TextChanged stops and restarts the timer, so a search fires 500 ms
			// after typing pauses. Typing "abc" with 200 ms gaps fires once, 500 ms after "c".
			// This is a WinForms timer, so StartSearch runs on the UI thread.
			this.timer.Tick += new EventHandler(this.StartSearch);
			this.timer.Interval = Constants.TimeToStartSearch;
		}

		/// <summary>
		/// Gets or sets the search keyword.
		/// </summary>
		/// <value>
		/// The search keyword.
		/// </value>
		public string SearchKeyword
		{
			get { return SearchTextBox.Text; }
			set { SearchTextBox.Text = value; }
		}

		/// <summary>
		/// Handles the Click event of the DeleteIcon control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void DeleteIcon_Click(object sender, EventArgs e)
		{
			// Setting Text raises TextChanged, which hides this icon and raises SearchCanceled.
			this.SearchTextBox.Text = string.Empty;
		}

		/// <summary>
		/// Handles the KeyDown event of the SearchTextBox
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event data.</param>
		private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				// Enter searches at once, and StartSearch stops the pending timer so the same text
				// is not searched twice.
				this.StartSearch(sender, e);
			}
		}

		/// <summary>
		/// Handles the TextChanged event of the SearchTextBox.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event data.</param>
		private void SearchTextBox_TextChanged(object sender, EventArgs e)
		{
			timer.Stop();
			// Both icons sit at the same position, so exactly one shows: search while empty, clear
			// while there is text.
			SearchIcon.Visible = string.IsNullOrEmpty(this.SearchTextBox.Text);
			DeleteIcon.Visible = !SearchIcon.Visible;
			// Clearing raises SearchCanceled instead of searching for an empty keyword. The timer
			// is already stopped, so no pending search fires.
			if (string.IsNullOrEmpty(this.SearchTextBox.Text))
			{
				// if search invoked after delete go back to history and suggestions
				if (this.SearchCanceled != null)
				{
					this.SearchCanceled(this, null);
				}
			}
			else
			{
				timer.Start();
			}
		}

		/// <summary>
		/// Starts the search.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
		private void StartSearch(object sender, EventArgs e)
		{
			timer.Stop();
			bool focusFirstEntry = false;
			// Only Enter sets FocusOnFirstElement. Timer-driven searches arrive with plain
			// EventArgs.
			if (e as KeyEventArgs != null && (e as KeyEventArgs).KeyCode == Keys.Return)
			{
				focusFirstEntry = true;
			}

			if (this.ExecuteSearchStarted != null)
			{
				this.ExecuteSearchStarted(this, new SearchEventArgs() { Keyword = SearchTextBox.Text, FocusOnFirstElement = focusFirstEntry });
			}
		}

		/// <summary>
		/// Override the <see cref="OnPaint"/> method to retain the Border Styles
		/// </summary>
		/// <param name="pe">PaintEventArgs holds the graphics borders</param>
		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint(pe);
		}

		/// <summary>
		/// Show tooltip text for the Search text box control
		/// </summary>
		/// <param name="toolTip">The tool tip object.</param>
		/// <param name="text">The text.</param>
		public void ToolTipSearchTextBox(ToolTip toolTip, string text)
		{
			toolTip.SetToolTip(SearchTextBox, text);
		}

		/// <summary>
		/// Show tooltip text for the Search text box icon control
		/// </summary>
		/// <param name="toolTip">The tool tip object.</param>
		/// <param name="text">The text.</param>
		public void ToolTipSearchIcon(ToolTip toolTip, string text)
		{
			toolTip.SetToolTip(SearchIcon, text);
		}

		/// <summary>
		/// Show tooltip text for the Search delete icon control
		/// </summary>
		/// <param name="toolTip">The tool tip object.</param>
		/// <param name="text">The text.</param>
		public void ToolTipDeleteIcon(ToolTip toolTip, string text)
		{
			toolTip.SetToolTip(DeleteIcon, text);
		}

		/// <summary>
		/// Add Accessible name for the Search text box control
		/// </summary>
		/// <param name="text">The sender.</param>
		public void AccessibleNameSearchTextBox(string text)
		{
			SearchTextBox.AccessibleName = text;
		}

		/// <summary>
		/// Gets or sets the tab index for the Search text box control
		/// </summary>
		/// <value>
		/// The tab index for the search box.
		/// </value>
		public int TabIndexSearchBox
		{
			get { return SearchTextBox.TabIndex; }
			set { SearchTextBox.TabIndex = value; }
		}

		/// <summary>
		/// Gets or sets the tab index for the Search text box icon control
		/// </summary>
		/// <value>
		/// The tab index for the search icon.
		/// </value>
		public int TabIndexSearchIcon
		{
			get { return SearchIcon.TabIndex; }
			set { SearchIcon.TabIndex = value; }
		}

		/// <summary>
		/// Gets or sets the tab index for the Search text box clear icon control
		/// </summary>
		/// <value>
		/// The tab index for the delete search icon.
		/// </value>
		public int TabIndexDeleteIcon
		{
			get { return DeleteIcon.TabIndex; }
			set { DeleteIcon.TabIndex = value; }
		}

		/// <summary>
		/// Add Accessible name for the Search text box icon control
		/// </summary>
		/// <param name="text">The sender.</param>
		public void AccessibleNameSearchIcon(string text)
		{
			SearchIcon.AccessibleName = text;
		}

		/// <summary>
		/// Add Accessible name for the Search text box clear icon control
		/// </summary>
		/// <param name="text">The sender.</param>
		public void AccessibleNameDeleteIcon(string text)
		{
			DeleteIcon.AccessibleName = text;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Equal minimum and maximum sizes pin the control at 166x25.
		/// </summary>
		private void InitializeComponent()
		{
			this.SearchTextBox = new TextBox();
			this.SearchIcon = new Button();
			this.DeleteIcon = new Button();
			this.SuspendLayout();
			// 
			// SearchTextBox
			// 
			this.SearchTextBox.Location = new Point(0, 0);
			this.SearchTextBox.Name = "SearchTextBox";
			this.SearchTextBox.Size = new Size(166, 20);
			// 
			// SearchIcon
			// 
			this.SearchIcon.BackColor = SystemColors.Window;
			this.SearchIcon.FlatStyle = FlatStyle.Flat;
			this.SearchIcon.ForeColor = SystemColors.Window;
			this.SearchIcon.Image = CommonFunctions.GetObject("search") as Image;
			this.SearchIcon.Location = new Point(145, 2);
			this.SearchIcon.Name = "SearchIcon";
			this.SearchIcon.Size = new Size(15, 15);
			this.SearchIcon.UseVisualStyleBackColor = false;
			// 
			// DeleteIcon
			// 
			this.DeleteIcon.BackColor = SystemColors.Window;
			this.DeleteIcon.FlatStyle = FlatStyle.Flat;
			this.DeleteIcon.ForeColor = SystemColors.Window;
			this.DeleteIcon.Image = CommonFunctions.GetObject("delete_search") as Image;
			this.DeleteIcon.Location = new Point(145, 2);
			this.DeleteIcon.Name = "DeleteIcon";
			this.DeleteIcon.Size = new Size(15, 15);
			this.DeleteIcon.UseVisualStyleBackColor = false;
			this.DeleteIcon.Visible = false;
			// 
			// SearchBoxControl
			// 
			this.Controls.Add(this.DeleteIcon);
			this.Controls.Add(this.SearchIcon);
			this.Controls.Add(this.SearchTextBox);
			this.MaximumSize = new Size(166, 25);
			this.MinimumSize = new Size(166, 25);
			this.Size = new Size(166, 25);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
