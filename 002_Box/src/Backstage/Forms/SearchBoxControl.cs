/*
 * A fixed-size search box built from a text box with two buttons laid over its right edge, raising
 * search events to its owner. Typing restarts a timer, so ExecuteSearchStarted fires only after
 * the text has stopped changing for Constants.TimeToStartSearch milliseconds. Pressing Return
 * fires it at once. Emptying the text, whether by typing, by the delete button or through
 * SearchKeyword, raises SearchCanceled instead. The remaining public members pass tooltips,
 * accessible names and tab order through to the inner controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Box.Backstage.Utils;

namespace Box.Backstage.Forms
{
    public class SearchBoxControl : Control
    {
        private IContainer components = null;

        private TextBox SearchTextBox;
        private Button SearchIcon, DeleteIcon;

        public event EventHandler ExecuteSearchStarted;
        public event EventHandler SearchCanceled;
        /// <summary>
        /// Debounce timer: every text change stops and restarts it, so only a pause in typing lets
        /// it tick into StartSearch.
        /// </summary>
        private Timer timer = new Timer();

        public SearchBoxControl() //the constructor for searchControl
        {
            InitializeComponent();
            SearchTextBox.TextChanged += SearchTextBox_TextChanged;
            SearchTextBox.KeyDown += SearchTextBox_KeyDown;
            DeleteIcon.Click += DeleteIcon_Click;
            timer.Tick += StartSearch;
            timer.Interval = Constants.TimeToStartSearch;
        }

        //The get and set operator of the search box
        public String SearchKeyword
        {
            get
            {
                return SearchTextBox.Text;
            }

            set
            {
                SearchTextBox.Text = value;
            }
        }

        private void DeleteIcon_Click(object sender, EventArgs e)
        {
            // Clearing goes through SearchTextBox_TextChanged, which swaps the icons back and
            // raises SearchCanceled.
            SearchTextBox.Text = string.Empty;
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return skips the timer wait, and the KeyEventArgs passed on is what StartSearch uses
            // to set the focus flag.
            if (e.KeyCode == Keys.Return) { StartSearch(sender, e); }
        }

        private void SearchTextBox_TextChanged(object sender, EventArgs e)
        {
            timer.Stop();

            // Both buttons sit at the same point (145, 2), so exactly one is visible: the search
            // icon while the text is empty, the delete icon otherwise.
            SearchIcon.Visible = string.IsNullOrEmpty(SearchTextBox.Text);
            DeleteIcon.Visible = !SearchIcon.Visible;

            if (string.IsNullOrEmpty(SearchTextBox.Text))
            {
                // The timer was already stopped above, so no search that was waiting can fire
                // after the cancel.
                SearchCanceled?.Invoke(this, null);
                return;
            }

            timer.Start();

        }

        private void StartSearch(object sender, EventArgs e)
        {
            // Stopping here makes a tick fire only once, and it also drops any timer-driven search
            // still waiting when Return is pressed.
            this.timer.Stop();

            var focusOnSearchResult = false;
            // Timer ticks pass plain EventArgs, so FocusOnFirstElement is true only for Return,
            // even when the keyword is empty.
            if (e is KeyEventArgs && ((KeyEventArgs)e).KeyCode == Keys.Return)
                focusOnSearchResult = true;

            if (ExecuteSearchStarted != null)
                ExecuteSearchStarted(this, new Managers.SearchEventArgs { Keyword = SearchTextBox.Text, FocusOnFirstElement = focusOnSearchResult });
        }

        // Overriding the OnPaint function
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
        }

        public void ToolTipSearchTextBox(ToolTip toolTip, String text)
        {
            toolTip.SetToolTip(SearchTextBox, text);
        }

        public void ToolTipSearchIcon(ToolTip toolTip, String text)
        {
            toolTip.SetToolTip(SearchIcon, text);
        }

        public void ToolTipDeleteIcon(ToolTip toolTip, String text)
        {
            toolTip.SetToolTip(DeleteIcon, text);
        }

        public void AccessibleNameSearchTextBox(string text)
        {
            SearchTextBox.AccessibleName = text;
        }
       
        public int TabIndexSearchBox
        {
            get => SearchTextBox.TabIndex;
            set => SearchTextBox.TabIndex = value;
        }

        public int TabIndexSearchIcon { get => SearchIcon.TabIndex; set => SearchIcon.TabIndex = value; }
        public int TabIndexDeleteIcon { get => DeleteIcon.TabIndex; set => DeleteIcon.TabIndex = value; }

        public void AccessibleNameSearchIcon(string text)
        {
            SearchIcon.AccessibleName = text;
        }
        
        public void AccessibleNameDeleteIcon(string text)
        {
            DeleteIcon.AccessibleName = text;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SearchTextBox = new System.Windows.Forms.TextBox();
            this.SearchIcon = new System.Windows.Forms.Button();
            this.DeleteIcon = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // SearchTextBox
            //             
            this.SearchTextBox.Location = new System.Drawing.Point(0, 0);
            this.SearchTextBox.Name = "SearchTextBox";
            this.SearchTextBox.Size = new System.Drawing.Size(166, 20);
            // 
            // SearchIcon
            // 
            this.SearchIcon.BackColor = System.Drawing.SystemColors.Window;
            this.SearchIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.SearchIcon.ForeColor = System.Drawing.SystemColors.Window;
            this.SearchIcon.Image = CommonFunctions.GetObject("search") as Image;
            this.SearchIcon.Location = new System.Drawing.Point(145, 2);
            this.SearchIcon.Name = "SearchIcon";
            this.SearchIcon.Size = new System.Drawing.Size(15, 15);
            this.SearchIcon.UseVisualStyleBackColor = false;
            // 
            // DeleteIcon
            // 
            this.DeleteIcon.BackColor = System.Drawing.SystemColors.Window;
            this.DeleteIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.DeleteIcon.ForeColor = System.Drawing.SystemColors.Window;
            this.DeleteIcon.Image = CommonFunctions.GetObject("delete_search") as Image;
            this.DeleteIcon.Location = new System.Drawing.Point(145, 2);
            this.DeleteIcon.Name = "DeleteIcon";
            this.DeleteIcon.Size = new System.Drawing.Size(15, 15);
            this.DeleteIcon.UseVisualStyleBackColor = false;
            this.DeleteIcon.Visible = false;
            // 
            // SearchBoxControl
            // 
            this.Controls.Add(this.DeleteIcon);
            this.Controls.Add(this.SearchIcon);
            this.Controls.Add(this.SearchTextBox);
            this.MaximumSize = new System.Drawing.Size(166, 25);
            this.MinimumSize = new System.Drawing.Size(166, 25);
            this.Size = new System.Drawing.Size(166, 25);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
