// Stand-in for the Edge WebView2 runtime behind Microsoft.Web.WebView2.Core.dll, which this
// machine doesn't have. Same assembly, namespace and type names, and only the members Sydelio
// calls. There is no browser engine: pages come from loopback http(s) servers only, scripts are
// written out and kept, and the page's side is played from standard input or WebView2.Page.
// Each navigation and event is one line on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, ServerUnreachable = 6, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14
    }

    public enum CoreWebView2PermissionKind { UnknownPermission = 0, Notifications = 4, ClipboardRead = 6 }

    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2CustomSchemeRegistration
    {
        public CoreWebView2CustomSchemeRegistration(string schemeName) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null) { }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        // No loader here.
        public static void SetLoaderDllFolderPath(string folderPath) { }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) { Uri = uri; PermissionKind = kind; }
        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        /// <summary>Every script run or added, in order, for tests to read.</summary>
        public static readonly List<string> Scripts = new List<string>();

        private readonly List<string> history = new List<string>();
        private int at = -1;
        private int loads;     // a newer navigation wins over an older one still loading

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void Navigate(string uri) { Load(uri, null, true); }
        public void NavigateToString(string htmlContent) { Load("about:blank", htmlContent, true); }
        public void Reload() { Load(Source, null, false); }
        public void GoBack() { if (CanGoBack) Load(history[--at], null, false); }
        public void GoForward() { if (CanGoForward) Load(history[++at], null, false); }

        public Task<string> ExecuteScriptAsync(string javaScript) { Script(javaScript); return Task.FromResult("null"); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { Script(javaScript); return Task.FromResult("1"); }

        private static void Script(string js)
        {
            lock (Scripts) Scripts.Add(js);
            Say("script: " + js);
        }

        internal static string Say(string line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
            return line;
        }

        private async void Load(string uri, string html, bool push)
        {
            int me = ++loads;
            // Events come later from the message loop, as from the real runtime.
            await Task.Yield();
            Say("navigate " + uri);
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            var status = CoreWebView2WebErrorStatus.OperationCanceled;
            if (!start.Cancel && html == null)
            {
                Uri u;
                // Only this machine is reachable, and nothing is sent anywhere else.
                if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https") || !u.IsLoopback)
                    status = CoreWebView2WebErrorStatus.HostNameNotResolved;
                else
                    try
                    {
                        using (var http = new HttpClient())
                        using (var r = await http.GetAsync(u))
                        {
                            status = CoreWebView2WebErrorStatus.Unknown;
                            if (r.IsSuccessStatusCode) html = await r.Content.ReadAsStringAsync();
                        }
                    }
                    catch { status = CoreWebView2WebErrorStatus.CannotConnect; }
            }
            if (me != loads) return;
            if (start.Cancel || html == null)
            {
                Say("completed false " + status + " " + uri);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status));
                return;
            }
            if (push)
            {
                history.RemoveRange(at + 1, history.Count - at - 1);
                history.Add(uri);
                at++;
            }
            Source = uri;
            HistoryChanged?.Invoke(this, null);
            var t = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            DocumentTitle = t.Success ? WebUtility.HtmlDecode(t.Groups[1].Value.Trim()) : uri;
            Say("title " + DocumentTitle);
            DocumentTitleChanged?.Invoke(this, null);
            Say("completed true " + uri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
        }

        /// <summary>One thing the page does: post, open, go, fullscreen or ask. Gives the line
        /// written for it.</summary>
        internal string Page(string line)
        {
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "post":
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, arg));
                    return Say("message " + arg);
                case "open":
                    var w = new CoreWebView2NewWindowRequestedEventArgs(arg);
                    NewWindowRequested?.Invoke(this, w);
                    return Say("new window " + arg + (w.Handled ? " handled" : ""));
                case "go":
                    Navigate(arg);
                    return "go " + arg;
                case "fullscreen":
                    ContainsFullScreenElement = arg == "on";
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                    return Say("fullscreen " + (ContainsFullScreenElement ? "on" : "off"));
                case "ask":
                    var p = new CoreWebView2PermissionRequestedEventArgs(Source,
                        arg == "clipboard" ? CoreWebView2PermissionKind.ClipboardRead : CoreWebView2PermissionKind.Notifications);
                    PermissionRequested?.Invoke(this, p);
                    return Say("permission " + arg + " " + p.State);
                default:
                    return Say("unknown " + line);
            }
        }
    }
}
