/*
 * Provides a hidden form that never takes activation and serves as a handle for running functions
 * on the UI thread through ISyncronizationContext. ExecFunctionOnUIThread runs the function
 * directly on the form's own thread, or marshals it there with a blocking Invoke. Any exception
 * becomes a logged default value. When the form closes, it logs and records a closed-successfully
 * flag for the application.
 */
using System;
using System.Windows.Forms;

using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.GlobalLibrary;

namespace Box.Backstage.Forms
{
    public class SyncronizationContextForm : Form, ISyncronizationContext
    {
        /// <summary>
        /// Win32 style bits added in CreateParams, so the window is created minimized, does not
        /// take activation and has the transparent extended style.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_MINIMIZE = 0x20000000;

        private System.ComponentModel.IContainer components;

        public SyncronizationContextForm()
        {
            InitializeComponent();
            InitializeResources();

            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
        }

        private void InitializeResources()
        {
            Icon = CommonFunctions.GetObject("icon_16") as System.Drawing.Icon;
            Text = "Syncronization Context";
        }

        #region ISyncronizationContext Members

        public T ExecFunctionOnUIThread<T>(Func<T> func)
        {
            try
            {
                // If the InvokeRequired property is true, we're on a non-UI thread; execute function in using Invoke
                if (InvokeRequired)
                {
                    // The lambda writes into this local, so the value computed on the UI thread is
                    // available once the synchronous Invoke returns.
                    T returnValue = default(T);
                    Invoke(new MethodInvoker(() => returnValue = func.Invoke()));
                    return returnValue;
                }
                // If it's the UI thread, just execute the method.
                return func.Invoke();
            }
            catch (Exception ex)
            {
                // Failures from func or from marshaling are swallowed, so a default(T) result such
                // as null or 0 may mean the call failed.
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
                return default(T);
            }
        }

        #endregion

        /// <summary>
        /// Showing the form does not take focus from the currently active window.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.Style = createParams.Style | WS_MINIMIZE;
                createParams.ExStyle = createParams.ExStyle | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT;
                return createParams;
            }
        }

        private void SyncronizationContextForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Logging.LogDebug("SynchronizationContextForm Closing");
            CommonFunctions.SetClosedSuccessfullyFlag(true, CommonFunctions.AppName());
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
            SuspendLayout();
            // SyncronizationContext
            AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(232, 0);
            Name = "SyncronizationContext";
            Opacity = 0D;
            Text = "SyncronizationContext";
            FormClosing += SyncronizationContextForm_FormClosing;
            ResumeLayout(false);
        }

        #endregion
    }
}
