// Stand-in for the Microsoft Edge WebView2 runtime, used where the build is not on Windows: it
// loads pages through WebRequest and shows their text, but runs no script and has no DevTools.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; private set; }
    }

    public class CoreWebView2Environment
    {
        private TcpListener _debugListener;

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder,
            CoreWebView2EnvironmentOptions options)
        {
            // The runtime's own variable for a fixed runtime: a folder that is not there means no
            // runtime, which lets the missing-runtime path run here.
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) return null;
            return "1.0.0.0 stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            CoreWebView2Environment env = new CoreWebView2Environment();
            Match port = Regex.Match(options == null ? "" : options.AdditionalBrowserArguments ?? "",
                @"--remote-debugging-port=(\d+)");
            if (port.Success)
            {
                // Serves nothing: it only shows that the port was asked for and opened.
                env._debugListener = new TcpListener(IPAddress.Loopback, int.Parse(port.Groups[1].Value));
                env._debugListener.Start();
            }
            return Task.FromResult(env);
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2Stand-in/1.0";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Control _view;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        // Stand-in only: the scripts given to ExecuteScriptAsync, in order, since none is run.
        public List<string> ExecutedScripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public void Navigate(string uri)
        {
            if (!Started(uri)) return;
            string userAgent = Settings.UserAgent;
            // Loaded off the UI thread; the answer is handed back to the view's own thread, where
            // every event is raised.
            ThreadPool.QueueUserWorkItem(state =>
            {
                string disposition = null;
                byte[] body = null;
                try
                {
                    WebRequest request = WebRequest.Create(uri);
                    if (request is HttpWebRequest) ((HttpWebRequest)request).UserAgent = userAgent;
                    using (WebResponse response = request.GetResponse())
                    using (MemoryStream content = new MemoryStream())
                    {
                        disposition = response.Headers["Content-Disposition"] ?? "";
                        response.GetResponseStream().CopyTo(content);
                        body = content.ToArray();
                    }
                }
                catch (Exception)
                {
                    // Name not resolved, connection refused or an HTTP error status: a failed load.
                }
                OnViewThread(() => Loaded(uri, disposition, body));
            });
        }

        public void NavigateToString(string htmlContent)
        {
            // The runtime hands the document in as a data URI, which NavigationStarting sees.
            if (!Started("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent))))
                return;
            Show(htmlContent, "about:blank");
            Complete(true, CoreWebView2WebErrorStatus.Unknown);
        }

        public void Reload()
        {
            if (Source.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Navigate(Source);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        // Stand-in only: what the page's window.chrome.webview.postMessage(message) does.
        public void PagePostMessage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        // Stand-in only: what the page's window.open(uri) or a target=_blank link does.
        public void PageOpenWindow(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }

        private void Loaded(string uri, string disposition, byte[] body)
        {
            if (body == null)
            {
                Complete(false, CoreWebView2WebErrorStatus.Unknown);
                return;
            }
            if (!disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            {
                Show(Encoding.UTF8.GetString(body), uri);
                Complete(true, CoreWebView2WebErrorStatus.Unknown);
                return;
            }
            // A download leaves the shown page as it is.
            Match named = Regex.Match(disposition, "filename=\"?([^\";]+)");
            string name = named.Success ? named.Groups[1].Value : Path.GetFileName(new Uri(uri).LocalPath);
            CoreWebView2DownloadStartingEventArgs args = new CoreWebView2DownloadStartingEventArgs(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name));
            DownloadStarting?.Invoke(this, args);
            if (args.Cancel) return;
            Directory.CreateDirectory(Path.GetDirectoryName(args.ResultFilePath));
            File.WriteAllBytes(args.ResultFilePath, body);
        }

        // Raises NavigationStarting; a navigation cancelled there fails with OperationCanceled, as in
        // the runtime.
        private bool Started(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
            return !starting.Cancel;
        }

        // Raised after the call returns, on the view's own thread, as the runtime does.
        private void Complete(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            OnViewThread(() => NavigationCompleted?.Invoke(this,
                new CoreWebView2NavigationCompletedEventArgs(isSuccess, status)));
        }

        private void OnViewThread(Action action)
        {
            try
            {
                _view.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The view has closed: nobody is left to show the result to.
            }
        }

        private void Show(string html, string source)
        {
            Source = source;
            // The view shows the document's text alone: no script or style, and no tags.
            string text = Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>", " ",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(Regex.Replace(text, "<[^>]*>", " "), @"\s+", " ");
            _view.Text = WebUtility.HtmlDecode(text).Trim();
            _view.Invalidate();
            Match title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string newTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "";
            if (newTitle == DocumentTitle) return;
            DocumentTitle = newTitle;
            DocumentTitleChanged?.Invoke(this, null);
        }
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

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        OperationCanceled
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            _message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return _message;
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(string resultFilePath)
        {
            ResultFilePath = resultFilePath;
        }

        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
    }
}
