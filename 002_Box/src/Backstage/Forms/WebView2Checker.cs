/*
 * Reports whether the WebView2 runtime is installed and which version it is, by asking WebView2
 * for its available browser version and mapping any failure to an empty string.
 */
using System.IO;
using Box.GlobalLibrary;
using Microsoft.Web.WebView2.Core;

namespace Box.Backstage.Forms
{
    public static class WebView2Checker
    {
        // Returns true if WebView2 runtime is present.
        public static bool Available
        {
            get
            {
                try
                {
                    // Any non-empty version string counts as installed, and a
                    // FileNotFoundException that reaches this getter past Version's own handlers
                    // counts as not installed.
                    return !string.IsNullOrEmpty(Version);
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
            }
        }

        // Returns the WebView2 runtime version that is installed.
        // If WebView2 is not installed it returns empty string.
        public static string Version
        {
            get
            {
                try
                {
                    // Throws WebView2RuntimeNotFoundException when no runtime is installed, which
                    // is logged as info rather than as an error.
                    string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    Logging.LogInfo("WebView2 found in version: $" + version);
                    return version;
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    Logging.LogInfo("WebView2 not found.");
                    return string.Empty;
                }
                catch (System.Exception)
                {
                    Logging.LogError("Error while checking for WebView2 version.");
                    return string.Empty;
                }
            }
        }
    }
}
