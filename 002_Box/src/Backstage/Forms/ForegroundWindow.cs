/*
 * Supplies one shared IWin32Window whose handle is looked up each time it is read. It returns the
 * active window of the calling thread if there is one, and otherwise the current process's main
 * window. BoxMessageBox passes it as the dialog owner.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Box.Backstage.Forms
{
    public class ForegroundWindow : IWin32Window
    {
        private static readonly Process CurrentProcess = Process.GetCurrentProcess();
        private static readonly ForegroundWindow Window = new ForegroundWindow();

        private ForegroundWindow()
        {
        }

        public static IWin32Window Instance
        {
            get { return Window; }
        }

        #region IWin32Window Members

        IntPtr IWin32Window.Handle
        {
            get
            {
                var activeWindow = GetActiveWindow();
                return activeWindow != IntPtr.Zero ? activeWindow : CurrentProcess.MainWindowHandle;
            }
        }

        [DllImport("user32.dll", SetLastError = false)]
        private static extern IntPtr GetActiveWindow();

        #endregion
    }
}
