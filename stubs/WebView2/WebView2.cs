// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2): a plain panel that follows a page's HTTP redirects hop by hop, raising NavigationStarting for each.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; private set; }

        /// <summary>The runtime is this assembly, so it is always present: its version.</summary>
        public static string GetAvailableBrowserVersionString()
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Browser folder and options are ignored; UserDataFolder is just the argument, so it stays
        /// null when none is given, unlike WebView2, which reports the folder it picked.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception exception)
        {
            InitializationException = exception;
        }

        public bool IsSuccess
        {
            get { return InitializationException == null; }
        }

        public Exception InitializationException { get; private set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _control;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            _control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void Navigate(string uri)
        {
            _control.Source = new Uri(uri);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private CancellationTokenSource _navigation;
        private Uri _source;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>The page shown: set to navigate; follows redirects.</summary>
        public Uri Source
        {
            get { return _source; }
            set { Navigate(value); }
        }

        /// <summary>
        /// The environment is ignored, and the completion event fires synchronously before a
        /// finished task is returned; WebView2 raises it later, once its browser is up.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }
            return Task.FromResult(0);
        }

        public void Stop()
        {
            _navigation?.Cancel();
        }

        /// <summary>Each hop raises NavigationStarting before it is fetched; a cancelled hop ends the navigation.</summary>
        private async void Navigate(Uri uri)
        {
            Stop();
            var navigation = _navigation = new CancellationTokenSource();
            try
            {
                for (int hop = 0; uri != null && hop < 20; hop++)
                {
                    var args = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
                    NavigationStarting?.Invoke(this, args);
                    if (args.Cancel || navigation.IsCancellationRequested)
                    {
                        return;
                    }
                    _source = uri;
                    // Hops are bare GETs with no rendering or script, so only 3xx Location
                    // redirects are followed, never a page's own script or meta refresh.
                    using (var response = await Http.GetAsync(uri, navigation.Token).ConfigureAwait(true))
                    {
                        var location = response.Headers.Location;
                        uri = (int)response.StatusCode / 100 == 3 && location != null ? new Uri(uri, location) : null;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                // The page could not be had or the navigation was stopped: it stays where it was.
            }
        }
    }
}
