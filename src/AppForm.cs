/*
 * Hosts the app's single WebView2 window, together with the custom title bar, the tray icon and a
 * global Ctrl+Alt+T hotkey. Start builds a shared WebView2 environment and applies Setup's
 * navigation and permission filters before it loads the app URL. Links then pass through Route,
 * which keeps in-app addresses in this view, opens the app's site in its own page window and sends
 * web and mail links to the shell. The page talks back through posted JSON handled by OnMessage.
 * Second launches reach FromOutside, and any link that arrives before the first successful load
 * waits in pendingLink.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Sydelio.Desktop
{
    // The window. One WebView2 on the page, the themed bar above it
    // (TitleBar.cs), the tray, the hotkey, and the door back in from the outside.
    class AppForm : Form
    {
        static readonly Color Ink = Color.FromArgb(7, 8, 11);

        /// <summary>
        /// Shared by every window that creates its WebView through this class, so they all use one
        /// user-data folder; Start creates it only if it is still null.
        /// </summary>
        public static CoreWebView2Environment Env;

        readonly WebView2 web;
        readonly TitleBar bar;
        readonly NotifyIcon tray;
        /// <summary>
        /// Set from the constructor argument. With it on, SetVisibleCore creates the handle and
        /// starts the page without ever showing the window.
        /// </summary>
        readonly bool background;      // started by Windows: stay in the tray
        /// <summary>
        /// Holds only the latest link. A second early link or menu choice overwrites the first, and
        /// NavigationCompleted replays it through FromOutside.
        /// </summary>
        string pendingLink;            // a sydelio: link that arrived before the page did
        /// <summary>
        /// A URL-safe random token that the browser round trip must hand back unchanged. It is
        /// cleared after one successful use.
        /// </summary>
        string authCode;               // one-time code for the sign-in that's out in the browser
        DateTime authAt;
        /// <summary>
        /// Gates Go and FromOutside. Until it is true, requests are parked in pendingLink rather
        /// than run as script on a page that isn't there yet.
        /// </summary>
        bool ready;
        bool loadedOnce;               // only an error before we've shown anything means "offline"
        /// <summary>
        /// Start can be reached from both Load and the background path in SetVisibleCore; this
        /// makes the second call return at once.
        /// </summary>
        bool started;
        bool quitting;
        /// <summary>
        /// Records whether RegisterHotKey succeeded, so UnregisterHotKey is only called for a
        /// hotkey that is really held.
        /// </summary>
        bool hotkey;
        FormWindowState beforeFull;

        const int HotkeyId = 0x07A0;

        // What the page can ask of us. Posted JSON messages are the bridge because the page
        // is on the network and host objects could never be scoped to it.
        const string Bridge =
            "(function(){if(window.TZDesktop)return;var post=function(m){try{window.chrome.webview.postMessage(m);}catch(e){}};\n" +
            "window.TZDesktop={platform:'windows',open:function(u){post({t:'open',url:String(u)});},signIn:function(p){post({t:'signin',provider:p||'google'});},retry:function(){post({t:'retry'});},update:function(){post({t:'update'});}};})();";

        public AppForm(string link, bool firstRun, bool startHidden)
        {
            pendingLink = link;
            background = startHidden;

            Text = "Sydelio";
            BackColor = Ink;
            Icon = AppIcon();
            MinimumSize = new Size(380, 560);
            KeyPreview = true;
            WindowPlace.Restore(this, new Size(1280, 840));

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Ink };
            bar = new TitleBar();
            bar.Clicked += OnBar;

            Controls.Add(web);
            // Docking is resolved from the last-added control first, which is why the bar is added
            // after the fill-docked view.
            Controls.Add(bar);     // docked last so it keeps the top strip above the page

            tray = new NotifyIcon { Icon = Icon, Text = "Sydelio", Visible = true, ContextMenuStrip = TrayMenu() };
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Front(); };

            // The async lambda makes Load an async void handler, so an exception escaping Start
            // would surface on the UI thread; Start catches its own setup failures.
            Load += async (s, e) => await Start();
            FormClosing += OnClosing;
            Activated += (s, e) => bar.Invalidate();
            Deactivate += (s, e) => bar.Invalidate();
            Resize += (s, e) => bar.Invalidate();
            KeyDown += (s, e) =>
            {
                // F11 flips full screen, and Escape only leaves it, so Escape keeps its normal
                // meaning for the page in a framed window.
                if (e.KeyCode == Keys.F11) { e.Handled = true; FullScreen(!IsFull); }
                else if (e.KeyCode == Keys.Escape && IsFull) { e.Handled = true; FullScreen(false); }
            };
        }

        public static Icon AppIcon()
        {
            try
            {
                // A missing resource yields a null stream, which makes the Icon constructor throw,
                // so the catch also covers a build without the icon.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("sydelio.ico"))
                    return new Icon(s);
            }
            catch { return SystemIcons.Application; }
        }

        // Starting with Windows: the process exists but nothing has been shown yet, so the
        // shell is ready when somebody opens it.
        protected override void SetVisibleCore(bool value)
        {
            // Runs only on the very first show of a background start. The handle is needed for the
            // hotkey and the WebView, but the window stays hidden and Start is queued to run after
            // this call returns.
            if (background && !IsHandleCreated)
            {
                CreateHandle();
                value = false;
                // Main looks in OpenForms, which a never-shown form is not in, so this static is
                // how Route and FromOutside find the window in that state.
                hidden = this;
                BeginInvoke(new Action(async () => await Start()));
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkTitle(Handle);
            Native.FrameChanged(Handle);
            // The hotkey setting defaults to on; the menu's checkbox in MainMenu changes both the
            // setting and the registration at run time.
            if (Settings.Get("hotkey", true))
                hotkey = Native.RegisterHotKey(Handle, HotkeyId, 0x4003 /* Ctrl+Alt, no repeat */, 0x54 /* T */);
        }

        async System.Threading.Tasks.Task Start()
        {
            if (started) return;
            started = true;

            try
            {
                // A failure here leaves Env null, so a later window would try to create the
                // environment again.
                Env = Env ?? await CreateEnv();
                await web.EnsureCoreWebView2Async(Env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                NoRuntime();
                return;
            }
            catch (Exception ex)
            {
                // Any other startup failure is fatal. Setting quitting first stops OnClosing from
                // turning the Close into a hide-to-tray.
                MessageBox.Show(this, "Sydelio couldn't start its window: " + ex.Message,
                    "Sydelio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                quitting = true;
                Close();
                return;
            }

            var core = web.CoreWebView2;
            // The filters and the bridge script have to be in place before the first Navigate
            // below, or the first page could load without them.
            Setup(core);

            core.NavigationCompleted += (s, e) =>
            {
                // The offline page replaces only a first load that failed for a reason other than
                // cancellation. Once anything has loaded, later failures stay as the WebView shows
                // them.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && !loadedOnce)
                { core.NavigateToString(Offline()); return; }
                // Only a successful load on the app's own host and port counts as ready; a page on
                // another host doesn't flush the pending link.
                if (e.IsSuccess && IsApp(new Uri(core.Source)))
                {
                    loadedOnce = true;
                    ready = true;
                    // The field is cleared before the call because FromOutside may park a link in
                    // pendingLink again.
                    if (pendingLink != null) { var l = pendingLink; pendingLink = null; FromOutside(l); }
                }
            };
            core.HistoryChanged += (s, e) =>
            {
                bar.CanBack = core.CanGoBack;
                bar.CanForward = core.CanGoForward;
                bar.Invalidate();
            };
            core.WebMessageReceived += OnMessage;

            core.DocumentTitleChanged += (s, e) =>
            {
                var t = core.DocumentTitle ?? "";
                // For example, "Markets · Live" gives "Markets" and the window text becomes the
                // app name plus " · Markets". A title that is empty, starts with "http" (a bare
                // URL) or starts with the upper-case brand leaves the page name blank, and the
                // window text is just the app name.
                var page = t.Length == 0 || t.StartsWith("http") || t.StartsWith("SYDELIO") ? ""
                         : t.Split('·')[0].Trim();                       // "SYDELIO" or "SYDELIO · Analyze"
                bar.Page = page;
                bar.Invalidate();
                Text = page.Length > 0 ? "Sydelio · " + page : "Sydelio";
            };
            core.ContainsFullScreenElementChanged += (s, e) => FullScreen(core.ContainsFullScreenElement);

            core.Navigate(Program.AppUrl);
            Shell.JumpList(Program.ExePath);
            Updater.Start(this);
        }

        // ---- painting and resizing -------------------------------------

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case Native.WM_NCCALCSIZE when m.WParam != IntPtr.Zero && FormBorderStyle != FormBorderStyle.None:
                    {
                        // The top is read before the default handling, which insets all four sides
                        // for the frame; restoring it afterwards removes the caption and the top
                        // border but keeps the side and bottom resize frame.
                        int top = Native.RectTop(m.LParam);
                        base.WndProc(ref m);     // a resizable window keeps its real resize frame
                        // A maximized window's real frame hangs off-screen; bring the content down by it.
                        Native.SetRectTop(m.LParam, top + (WindowState == FormWindowState.Maximized
                            ? Native.FrameThickness(Handle) : 0));
                        // Returning zero with wParam set keeps the adjusted first rectangle as the
                        // client area.
                        m.Result = IntPtr.Zero;
                        return;
                    }

                // Without a caption, the default hit test reports the whole top strip as client.
                // The code below carves out resize edges and the bar's regions.
                case Native.WM_NCHITTEST when FormBorderStyle != FormBorderStyle.None:
                    {
                        base.WndProc(ref m);
                        if ((int)m.Result != Native.HTCLIENT) return;

                        // The coordinates are cast to short so that negative screen positions, on
                        // monitors left of or above the primary, keep their sign.
                        var p = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
                        int f = Native.FrameThickness(Handle);

                        // Resize edges win, except a maximized window has none.
                        if (WindowState == FormWindowState.Normal && p.Y < f)
                        {
                            // With a frame thickness of 8 and a width of 1280, x below 16 gives
                            // the top-left corner, x above 1264 the top-right, and anything
                            // between plain top.
                            m.Result = (IntPtr)(p.X < f * 2 ? Native.HTTOPLEFT
                                      : p.X > ClientSize.Width - f * 2 ? Native.HTTOPRIGHT
                                      : Native.HTTOP);
                            return;
                        }

                        // Below the bar, or with the bar hidden in full screen, the page keeps its
                        // normal client hit test.
                        if (!bar.Visible || p.Y >= bar.Height) return;

                        switch (bar.At(p))
                        {
                            // Reporting HTCAPTION gives dragging, double-click maximize and
                            // snapping. Reporting HTMAXBUTTON routes clicks on that button through
                            // the non-client cases below.
                            case TitleBar.Part.Drag: m.Result = (IntPtr)Native.HTCAPTION; break;
                            case TitleBar.Part.Max: m.Result = (IntPtr)Native.HTMAXBUTTON; break;
                            default: m.Result = (IntPtr)Native.HTCLIENT; break;
                        }
                        return;
                    }

                case Native.WM_NCMOUSEMOVE:
                    bar.HotMax((int)m.WParam == Native.HTMAXBUTTON);
                    // Hover over the maximize button is drawn by the bar itself. Asking for a
                    // non-client leave notice makes WM_NCMOUSELEAVE clear the highlight later.
                    if ((int)m.WParam == Native.HTMAXBUTTON) { m.Result = IntPtr.Zero; Native.TrackNcLeave(Handle); return; }
                    break;

                case Native.WM_NCMOUSELEAVE:
                    bar.HotMax(false);
                    break;

                // Handling the caption press ourselves stops Windows' own move/maximize loop
                // from eating the button's click before we see it.
                case Native.WM_NCLBUTTONDOWN when (int)m.WParam == Native.HTMAXBUTTON:
                    bar.PressMax(true);
                    m.Result = IntPtr.Zero;
                    return;

                case Native.WM_NCLBUTTONUP when (int)m.WParam == Native.HTMAXBUTTON:
                    bar.PressMax(false);
                    // The button acts on release, like a normal caption button, and goes through
                    // the same Clicked path as the bar's other buttons.
                    bar.Fire(TitleBar.Part.Max);
                    m.Result = IntPtr.Zero;
                    return;

                case 0x0312 when (int)m.WParam == HotkeyId:       // WM_HOTKEY
                    // The hotkey toggles.
                    if (Visible && WindowState != FormWindowState.Minimized && ContainsFocus) Hide();
                    else Front();
                    return;
            }
            base.WndProc(ref m);
        }

        // ---- the bar's own buttons -------------------------------------

        void OnBar(TitleBar.Part p)
        {
            switch (p)
            {
                // The menu is rebuilt on every press, so the checkboxes show the current settings.
                case TitleBar.Part.Menu: MainMenu().Show(bar, bar.MenuPoint); break;
                case TitleBar.Part.Back: if (web.CoreWebView2?.CanGoBack == true) web.CoreWebView2.GoBack(); break;
                case TitleBar.Part.Forward: if (web.CoreWebView2?.CanGoForward == true) web.CoreWebView2.GoForward(); break;
                case TitleBar.Part.Min: WindowState = FormWindowState.Minimized; break;
                // Min and Max set WindowState directly. Close goes through FormClosing, so with
                // the tray setting on it only hides the window.
                case TitleBar.Part.Max: WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
                case TitleBar.Part.Close: Close(); break;
            }
        }

        ContextMenuStrip MainMenu()
        {
            var m = DarkMenu.Make();
            Item(m, "Home", () => Go("scan"));
            Item(m, "Journal", () => Go("journal"));
            // The longer hint texts here don't show: Item drops any hint of 12 characters or more,
            // such as this one at 24 or "Alt+F4 with tray off" at 20, while "Ctrl+R" is kept. The
            // hints are display text only and bind no keys.
            Item(m, "Log a trade", () => Go("log"), "Ctrl+Alt+T, then the box");
            Item(m, "Analyze a chart", () => Go("analyze"));
            Item(m, "Markets", () => Go("markets"));
            Item(m, "News", () => Go("news"));
            m.Items.Add(new ToolStripSeparator());
            Item(m, "Reload", () => web.CoreWebView2?.Reload(), "Ctrl+R");
            Item(m, "Actual size", () => web.ZoomFactor = 1d, "Ctrl+0");
            Item(m, "Full screen", () => FullScreen(!IsFull), "F11");
            m.Items.Add(new ToolStripSeparator());
            Check(m, "Open Sydelio when Windows starts", Shell.StartsWithWindows, v => Shell.StartsWithWindows = v);
            Check(m, "Keep running in the tray when closed", Settings.Get("tray", true), v => { Settings.Set("tray", v); });
            Check(m, "Ctrl+Alt+T opens Sydelio from anywhere", Settings.Get("hotkey", true), v =>
            {
                Settings.Set("hotkey", v);
                // Toggling registers or unregisters straight away, and the hotkey field tracks the
                // real state, so repeated toggles never double-register.
                if (v && !hotkey) hotkey = Native.RegisterHotKey(Handle, HotkeyId, 0x4003, 0x54);
                if (!v && hotkey) { Native.UnregisterHotKey(Handle, HotkeyId); hotkey = false; }
            });
            m.Items.Add(new ToolStripSeparator());
            Item(m, "Check for updates", () => Updater.CheckNow(this, true));
            Item(m, "About Sydelio " + Program.Version, () => PageForm.Show("https://sydelio.net/download/"));
            Item(m, "Quit Sydelio", Quit, "Alt+F4 with tray off");
            return m;
        }

        ContextMenuStrip TrayMenu()
        {
            var m = DarkMenu.Make();
            // This is the only item that returns its value to the caller; it is bolded as the
            // default action.
            var open = Item(m, "Open Sydelio", Front);
            open.Font = new Font(open.Font, FontStyle.Bold);
            Item(m, "Log a trade", () => { Front(); Go("log"); });
            Item(m, "Analyze a chart", () => { Front(); Go("analyze"); });
            Item(m, "Markets", () => { Front(); Go("markets"); });
            Item(m, "News", () => { Front(); Go("news"); });
            m.Items.Add(new ToolStripSeparator());
            Item(m, "Quit Sydelio", Quit);
            return m;
        }

        static ToolStripMenuItem Item(ContextMenuStrip m, string text, Action act, string keys = null)
        {
            var i = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = keys != null && keys.Length < 12 ? keys : null };
            i.Click += (s, e) => act();
            m.Items.Add(i);
            return i;
        }

        static void Check(ContextMenuStrip m, string text, bool on, Action<bool> set)
        {
            var i = new ToolStripMenuItem(text) { Checked = on, CheckOnClick = true };
            // CheckOnClick flips Checked before CheckedChanged fires, so the setter receives the
            // new value.
            i.CheckedChanged += (s, e) => set(i.Checked);
            m.Items.Add(i);
        }

        void Go(string where)
        {
            // Before the page is ready, the choice is stored as an open link. For example, "news"
            // becomes a link whose go parameter is news; FromOutside parses it after the first
            // load and calls Go("news") again.
            if (!ready) { pendingLink = "sydelio://open/?go=" + where; return; }
            // "log" opens the journal and focuses its input after a short delay, giving the view
            // time to render. "analyze" and "scan" share a target. markets and news use the hub
            // when it exists, and anything else falls back to scan.
            var js = where == "log"
                ? "TZShell.go('journal');setTimeout(function(){window.TZJot&&TZJot.focus();var i=document.querySelector('.tzjot-find input');i&&i.focus();},350)"
                : where == "analyze" || where == "scan"
                ? "TZShell.go('scan');setTimeout(function(){TZShell.focusScan&&TZShell.focusScan()},250)"
                : where == "journal" ? "TZShell.go('journal')"
                : where == "quiz" ? "TZShell.go('quiz')"
                : (where == "markets" || where == "news") ? "window.TZHub?TZHub.open('" + where + "'):TZShell.go('scan')"
                : "TZShell.go('scan')";
            // The wrapper makes the whole call a no-op on a page without TZShell, such as the
            // offline screen.
            Js("window.TZShell&&(function(){" + js + "})()");
        }

        // ---- closing, quitting ------------------------------------------

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The window position is saved on every close, including the closes that only hide to
            // the tray.
            WindowPlace.Save(this);
            // Only a user close with the tray setting on (the default) is turned into a hide.
            // Quit, a startup failure and closes from Windows go through to a real close.
            if (!quitting && e.CloseReason == CloseReason.UserClosing && Settings.Get("tray", true))
            {
                e.Cancel = true;
                Hide();
                // The balloon is shown once per install, and the setting is written before showing
                // it.
                if (!Settings.Get("tray_told", false))
                {
                    Settings.Set("tray_told", true);
                    tray.ShowBalloonTip(6000, "Sydelio is still here",
                        "It keeps your price alerts going from the tray. Right-click the icon to quit.", ToolTipIcon.None);
                }
                return;
            }
            if (hotkey) Native.UnregisterHotKey(Handle, HotkeyId);
            // Hiding the icon here keeps it from lingering in the notification area after the
            // process ends.
            tray.Visible = false;
        }

        public void Quit()
        {
            // The flag has to be set before Close, or OnClosing would cancel the close and hide
            // the window instead.
            quitting = true;
            Close();
            Application.Exit();
        }

        // ---- environment, security -------------------------------------

        static async System.Threading.Tasks.Task<CoreWebView2Environment> CreateEnv()
        {
            // A loader shipped under the app's lib folder for this architecture is used when
            // present; otherwise WebView2 falls back to its default loader lookup.
            string loader = Path.Combine(Program.LibDir, "runtimes", Native.ArchFolder(), "native", "WebView2Loader.dll");
            if (File.Exists(loader)) CoreWebView2Environment.SetLoaderDllFolderPath(Path.GetDirectoryName(loader));

            var opts = new CoreWebView2EnvironmentOptions(
                "--disable-background-timer-throttling --autoplay-policy=no-user-gesture-required" +
                (Environment.GetEnvironmentVariable("SYDELIO_DEVTOOLS") == "1" ? " --remote-debugging-port=9333" : ""));

            // The user-data folder sits under DataDir, so cookies and the signed-in session
            // persist between runs.
            Directory.CreateDirectory(Program.DataDir);
            return await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView"), opts);
        }

        /// <summary>
        /// Public and static so any window's view gets the same filters; the navigation check below
        /// tells the main view apart from the others by comparing with Main.
        /// </summary>
        public static void Setup(CoreWebView2 core)
        {
            var settings = core.Settings;
            settings.UserAgent = settings.UserAgent + " SydelioDesktop/" + Program.Version;   // the site can tell the two apart
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("SYDELIO_DEVTOOLS") == "1";
            settings.IsPasswordAutosaveEnabled = true;                        // "stay signed in" keeps the session, that's all
            settings.IsGeneralAutofillEnabled = true;
            settings.IsZoomControlEnabled = true;

            // The script is not awaited; the call only registers it, and Start navigates
            // afterwards.
            core.AddScriptToExecuteOnDocumentCreatedAsync(Bridge);

            // One window only. A link that opens something goes out the door.
            core.NewWindowRequested += (s, e) => { e.Handled = true; Route(e.Uri, null); };
            // Addresses that don't parse as absolute, and about: and data: addresses, are let
            // through without a check.
            core.NavigationStarting += (s, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) return;
                if (u.Scheme == "about" || u.Scheme == "data") return;
                // The main window may stay only on the app itself, and any other window only on
                // sydelio.net pages; everything else is cancelled and passed to Route.
                if (core == Main?.web?.CoreWebView2 ? IsApp(u) : IsSydelioSite(u)) return;
                e.Cancel = true;
                Route(e.Uri, core);
            };

            // Our own pages get notifications and clipboard reads without asking.
            core.PermissionRequested += (s, e) =>
            {
                // Hosts that are not Sydelio get no answer here, so WebView2's normal prompt
                // decides for them.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || !IsSydelio(u)) return;
                // Only these two kinds are granted. Other permission requests from the app's hosts
                // are left to the WebView's default handling.
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
                    e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    e.State = CoreWebView2PermissionState.Allow;
            };
        }

        // ---- one of us ---------------------------------------------------

        // A form joins OpenForms when it is first shown, so a background start is found through
        // hidden until then.
        static AppForm hidden;
        /// <summary>
        /// Once any form is open, the first entry in OpenForms is used, cast to AppForm; before
        /// that, the background instance stored in hidden.
        /// </summary>
        public static AppForm Main => Application.OpenForms.Count > 0 ? Application.OpenForms[0] as AppForm : hidden;

        static bool IsApp(Uri u) => u.Host.Equals(Program.AppUri.Host, StringComparison.OrdinalIgnoreCase) && u.Port == Program.AppUri.Port;

        /// <summary>
        /// Matches the app host, the bare sydelio.net domain or any subdomain of it; a look-alike
        /// such as xsydelio.net fails the dot-prefixed suffix test.
        /// </summary>
        static bool IsSydelio(Uri u) =>
            IsApp(u) ||
            u.Host.Equals("sydelio.net", StringComparison.OrdinalIgnoreCase) ||
            u.Host.EndsWith(".sydelio.net", StringComparison.OrdinalIgnoreCase);

        static bool IsSydelioSite(Uri u) => IsSydelio(u) && !IsApp(u);

        // Decides what a link is worth. In-app goes in; a sydelio.net page gets our own page
        // furniture around it; everything else goes to the real browser, where it's safe.
        static void Route(string url, CoreWebView2 from)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
            var main = Main;

            // Authorize pages are tested first, so they are never loaded in any view; they restart
            // the browser round trip in SignIn, defaulting to the google provider.
            if (main != null && IsAuthorize(u)) { main.SignIn(Query(u, "provider") ?? "google"); return; }

            if (IsApp(u) && main != null)
            {
                if (from == main.web.CoreWebView2) from.Navigate(url);
                else main.web.CoreWebView2?.Navigate(url);
                main.Front();
                return;
            }

            // Site pages open in their own page window only over http or https; another scheme on
            // the same host falls through to the checks below.
            if (IsSydelioSite(u) && (u.Scheme == "https" || u.Scheme == "http")) { PageForm.Show(url); return; }

            // With no main window, a sydelio: link is dropped.
            if (u.Scheme == "sydelio") { main?.FromOutside(url); return; }

            // Only web and mail links leave for the shell; other schemes can start local programs.
            if (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeMailto)
                External(u.AbsoluteUri);
        }

        static bool IsAuthorize(Uri u) =>
            (u.Host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase) && u.AbsolutePath.Contains("/auth/v1/authorize")) ||
            u.Host.Equals("accounts.google.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The first matching key wins. A value keeps everything after the first '=', so "a=b=c"
        /// gives "b=c" for key "a". Parts without a key, such as "=x" or "flag", are skipped, and
        /// '+' is not turned into a space.
        /// </summary>
        static string Query(Uri u, string key)
        {
            foreach (var part in u.Query.TrimStart('?').Split('&'))
            {
                int i = part.IndexOf('=');
                if (i > 0 && Uri.UnescapeDataString(part.Substring(0, i)) == key) return Uri.UnescapeDataString(part.Substring(i + 1));
            }
            return null;
        }

        public static void External(string url)
        {
            // Shell execution hands the URL to the default handler. Failures, such as no handler
            // being registered, are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        public void SignIn(string provider)
        {
            var b = new byte[18];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // 18 random bytes encode to exactly 24 base64 characters with no padding. Swapping '+'
            // and '/' makes the token safe in a query string, and TrimEnd would strip '=' if the
            // length changed.
            authCode = Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            authAt = DateTime.UtcNow;
            // Only lower-case letters survive, so "google" is unchanged, "GitHub" becomes "itub"
            // and null becomes "google".
            var p = Regex.Replace(provider ?? "google", "[^a-z]", "");
            External(Program.AppUri.GetLeftPart(UriPartial.Authority) + "/desktop-auth?s=" + authCode + "&p=" + p);
            Js("window.TZShell&&TZShell.toast&&TZShell.toast('Finish in your browser','Sign in there and Sydelio picks it up here.','')");
        }

        // A sydelio: link from a second launch, or the tray's right click.
        public void FromOutside(string msg)
        {
            // "quit" is honoured even before the page is ready, and it never brings the window
            // forward.
            if (msg == "quit") { Quit(); return; }
            Front();
            // A plain "focus", or any text that is not a sydelio: link, does nothing beyond
            // bringing the window forward.
            if (msg == "focus" || !msg.StartsWith("sydelio:", StringComparison.OrdinalIgnoreCase)) return;
            // This check comes before parsing, so an early link is stored raw and parsed later
            // when NavigationCompleted replays it.
            if (!ready) { pendingLink = msg; return; }
            if (!Uri.TryCreate(msg, UriKind.Absolute, out var u)) return;

            // The action is the host plus the path, trimmed and lower-cased: a link with host
            // "auth" and path "/" gives "auth", and one with host "open" and path "/" gives
            // "open".
            var act = (u.Host + u.AbsolutePath).Trim('/').ToLowerInvariant();

            if (act == "auth")
            {
                // The hash carries tokens, so it never reaches a server or a log — and it only
                // counts if we asked for it in the last 15 minutes.
                var code = Query(u, "s");
                // Each of these fails: no sign-in started, a different token, or more than 15
                // minutes since SignIn. A failure leaves authCode as it was.
                if (authCode == null || code != authCode || (DateTime.UtcNow - authAt).TotalMinutes > 15)
                { Js("window.TZShell&&TZShell.toast&&TZShell.toast('Sign-in expired','Tap Continue with Google again.','bad')"); return; }
                // Clearing the token makes it single use, so the same link can't sign in twice.
                authCode = null;
                var hash = u.Fragment.TrimStart('#');
                // The fragment is passed in as a JSON string literal rather than pasted into the
                // script. The page reads both tokens from it, sets the session and reloads; a
                // missing token or an error is shown as a toast.
                Js("(async function(h){try{var p=new URLSearchParams(h),a=p.get('access_token'),r=p.get('refresh_token');" +
                   "if(!a||!r){window.TZShell&&TZShell.toast('Sign-in didn\\u2019t finish',p.get('error_description')||'Try again.','bad');return;}" +
                   "var x=await window.supabase.auth.setSession({access_token:a,refresh_token:r});if(x&&x.error)throw x.error;location.reload();}" +
                   "catch(e){window.TZShell&&TZShell.toast('Sign-in didn\\u2019t finish',String(e&&e.message||e),'bad');}})(" +
                   JsonString(hash) + ")");
                return;
            }

            if (act == "markets" || act == "news") { Go(act); return; }

            if (act.StartsWith("open"))
            {
                var to = Query(u, "go");
                // Only these exact targets reach Go; "log" matches, but "logs" or "scan2" do not.
                if (to != null && Regex.IsMatch(to, "^(log|scan|analyze|journal|quiz|markets|news)$")) { Go(to); return; }
                // Any other open link loads the app root with the link's query string. For
                // example, "?x=1" becomes the app authority followed by "/?x=1", because Uri.Query
                // keeps its leading '?'.
                web.CoreWebView2?.Navigate(Program.AppUri.GetLeftPart(UriPartial.Authority) + "/" + u.Query);
            }
        }

        // ---- the page talks to us ---------------------------------------

        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            // Reading the message as JSON is wrapped in a try, and a failure drops the message.
            try { json = e.WebMessageAsJson; } catch { return; }
            // The type is read before the origin check, because the offline page is a
            // NavigateToString page with no Sydelio source.
            var t = JsonField(json, "t");

            // The offline screen's button needs no origin beyond one we were navigated to ourselves.
            if (t == "retry") { web.CoreWebView2?.Navigate(Program.AppUrl); return; }

            // Messages from any other origin are ignored, so only Sydelio pages can open links,
            // start a sign-in or start an update check.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) || !IsSydelio(src)) return;

            switch (t)
            {
                case "open":
                    // A URL from the page gets no special trust; it goes through Route's same
                    // scheme and host rules as any clicked link.
                    var url = JsonField(json, "url");
                    if (url != null) Route(url, null);
                    break;
                case "signin":
                    SignIn(JsonField(json, "provider"));
                    break;
                case "update":
                    Updater.CheckNow(this, true);
                    break;
            }
        }

        /// <summary>
        /// The script runs without waiting for it, and any error, including one thrown because the
        /// view is already gone, is swallowed.
        /// </summary>
        public void Js(string code) { try { web.CoreWebView2?.ExecuteScriptAsync(code); } catch { } }

        // ---- show, focus ---------------------------------------------------

        public void Front()
        {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Show, restore and activate run in this order, because activating a hidden or
            // minimized window would not bring it up.
            Activate();
            // Windows only lets the foreground window be stolen this way for a moment.
            TopMost = true; TopMost = false;
        }

        /// <summary>
        /// Full screen is recognised by the border style alone; WndProc relies on the same test to
        /// skip its custom frame handling.
        /// </summary>
        bool IsFull => FormBorderStyle == FormBorderStyle.None;

        void FullScreen(bool on)
        {
            if (on == IsFull) return;
            SuspendLayout();
            if (on)
            {
                // The previous state is kept so that leaving full screen returns a maximized
                // window to maximized and a normal one to normal.
                beforeFull = WindowState;
                bar.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                // Passing through Normal makes an already maximized window maximize again under
                // the borderless style, so it covers the taskbar.
                WindowState = FormWindowState.Normal;        // off any edge first
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                bar.Visible = true;
                WindowState = beforeFull;
                // This runs after the border style change, as it does on handle creation, so that
                // the custom frame applies again.
                Native.FrameChanged(Handle);
            }
            ResumeLayout(true);
        }

        // ---- when it can't run ---------------------------------------------

        void NoRuntime()
        {
            // The WebView is swapped for a static panel; nothing in this class tries the runtime
            // again during this run.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Ink };
            var msg = new Label
            {
                Text = "Sydelio runs on Microsoft Edge WebView2, which this PC doesn't have yet.\n\n" +
                       "Get it free from Microsoft (a minute), then open Sydelio again.",
                ForeColor = Color.White, Font = new Font("Segoe UI", 11f), AutoSize = false, Dock = DockStyle.Top,
                Height = 140, Padding = new Padding(28, 28, 28, 0)
            };
            // The button is placed at a fixed spot under the 140-pixel message label rather than
            // docked.
            var go = new Button
            {
                Text = "Get WebView2", Font = new Font("Segoe UI Semibold", 11f),
                BackColor = Color.FromArgb(184, 245, 0), ForeColor = Ink, FlatStyle = FlatStyle.Flat,
                Size = new Size(180, 44), Location = new Point(28, 150)
            };
            go.FlatAppearance.BorderSize = 0;
            go.Click += (s, e) => External("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            panel.Controls.Add(go); panel.Controls.Add(msg);
            Controls.Remove(web);
            Controls.Add(panel);
        }

        static string Offline()
        {
            // A missing resource makes the StreamReader throw, so the inline fallback page also
            // covers that case.
            try { using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("offline.html")) using (var r = new StreamReader(s)) return r.ReadToEnd(); }
            catch { return "<body style='background:#07080b;color:#fff;font-family:Segoe UI'>You're offline.</body>"; }
        }

        // ---- tiny JSON pieces (no assembly to reference for these) ----

        static string JsonString(string s)
        {
            var sb = new System.Text.StringBuilder("\"");
            foreach (var c in s ?? "")
            {
                // Escapes quotes and backslashes, control characters, U+2028 and U+2029 (line
                // breaks to older script parsers) and '<', so a fragment can't end the string or
                // form a closing tag. For example, a"b becomes "a\"b", and null becomes an empty
                // string literal.
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c == '\u2028' || c == '\u2029' || c == '<') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static string JsonField(string json, string key)
        {
            // Finds the first "key":"string" pair anywhere in the text, allowing escaped
            // characters inside the value. Numbers, nulls and nested objects don't match, and they
            // return null.
            var m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }
    }
}
