// Stand-in for WebView2's core types (Microsoft.Web.WebView2.Core) in builds off Windows.
// There is no browser engine here: a navigation is an HTTP GET whose body the control shows as text,
// no page script runs, and the events only a page raises are raised by tests.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class WebView2RuntimeNotFoundException : Exception
    {
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores browserExecutableFolder and options; its only effect is creating the user data
        /// folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// Does nothing here, while the real method sets the folder that WebView2Loader.dll is
        /// loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
        }

        /// <summary>
        /// Always returns this stub assembly's version and never throws, so the runtime check
        /// always passes. The real method reports the installed runtime and throws
        /// WebView2RuntimeNotFoundException when none is found.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control control;
        private readonly Action<Uri, string> show;
        private ulong navigations;

        internal CoreWebView2(Control control, Action<Uri, string> show)
        {
            this.control = control;
            this.show = show;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++navigations };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                control.BeginInvoke((Action)delegate { Complete(starting.NavigationId, 0, CoreWebView2WebErrorStatus.OperationCanceled); });
                return;
            }
            Task.Run(delegate
            {
                int status = 0;
                string body;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Proxy = null;
                    try
                    {
                        using (var response = (HttpWebResponse)request.GetResponse()) body = Read(response, out status);
                    }
                    catch (WebException error) when (error.Response is HttpWebResponse)
                    {
                        using (var response = (HttpWebResponse)error.Response) body = Read(response, out status);
                    }
                }
                catch (Exception error) { body = error.Message; }
                control.BeginInvoke((Action)delegate
                {
                    show(new Uri(uri), body);
                    Complete(starting.NavigationId, status, status == 0 ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown);
                });
            });
        }

        private static string Read(HttpWebResponse response, out int status)
        {
            status = (int)response.StatusCode;
            using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        private void Complete(ulong navigation, int status, CoreWebView2WebErrorStatus error)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
            {
                NavigationId = navigation, IsSuccess = status >= 200 && status < 400, HttpStatusCode = status, WebErrorStatus = error
            });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // Writes the JSON to standard output instead of posting it to the page.
            Console.WriteLine(webMessageAsJson);
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        /// <summary>
        /// Always false here, since nothing can set it.
        /// </summary>
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public ulong NavigationId { get; internal set; }
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        public CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            this.message = message;
        }

        public string Source { get; }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public string Uri { get; set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            return new CoreWebView2Deferral();
        }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool IsUserInitiated { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public string InitiatingOrigin { get; set; }
        public bool Cancel { get; set; }
    }
}
