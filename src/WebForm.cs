using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Sydelio.Desktop
{
    /// <summary>A second window for pages opened from the app.</summary>
    internal class PageForm : Form
    {
        /// <summary>
        /// Only the most recent page window is kept. Every Show either reuses it or replaces this
        /// reference with a new one.
        /// </summary>
        private static PageForm last;
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 8, 11) };

        /// <summary>Open <paramref name="url"/>: reuse the open window if there is one.</summary>
        public static void Show(string url)
        {
            if (last != null && !last.IsDisposed)
            {
                // If the browser is still starting, CoreWebView2 is null and the new address is
                // dropped, but the window still comes forward.
                last.web.CoreWebView2?.Navigate(url);
                last.Activate();
                return;
            }
            last = new PageForm(url);
            last.Show();
        }

        private PageForm(string url)
        {
            Text = "Sydelio";
            Icon = AppForm.AppIcon();
            BackColor = Color.FromArgb(7, 8, 11);
            var main = AppForm.Main;
            Size = new Size(1180, 820);
            StartPosition = FormStartPosition.Manual;
            // Offset 40 px right and down from the main window so the two don't sit exactly on top
            // of each other. Without a main window, it opens at a fixed spot near the top-left
            // corner.
            Location = main != null ? new Point(main.Left + 40, main.Top + 40) : new Point(80, 80);
            Controls.Add(web);
            Load += async (s, e) =>
            {
                await web.EnsureCoreWebView2Async(AppForm.Env);
                // Setup runs before the first navigation, so whatever it registers is in place
                // when the first page loads.
                AppForm.Setup(web.CoreWebView2);
                // An empty or whitespace page title falls back to the app name.
                web.CoreWebView2.DocumentTitleChanged += (o, a) => Text = string.IsNullOrWhiteSpace(web.CoreWebView2.DocumentTitle) ? "Sydelio" : web.CoreWebView2.DocumentTitle;
                web.CoreWebView2.Navigate(url);
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar colours belong to the window handle, so they are applied again
            // whenever the handle is recreated.
            Native.DarkTitle(Handle);
        }
    }

    /// <summary>Remembers where the window was, so it reopens where it was left. The default
    /// is a little smaller than a full screen and centred.</summary>
    internal static class WindowPlace
    {
        /// <summary>
        /// Holds one line, x,y,width,height, with ",max" appended when the window was maximised.
        /// </summary>
        private static string File { get { return Path.Combine(Program.DataDir, "window.txt"); } }

        public static void Restore(Form f, Size fallback)
        {
            // The defaults go in first, so a missing file, fewer than four fields or a number that
            // won't parse leaves the centred fallback.
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Size = fallback;
            try
            {
                var parts = System.IO.File.ReadAllText(File).Split(',');
                var b = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                foreach (Screen s in Screen.AllScreens)
                {
                    // Saved bounds are used only if they overlap some screen's working area and
                    // are at least 380 by 560. A window left on a monitor that is gone, or shrunk
                    // too small, is not restored.
                    if (!s.WorkingArea.IntersectsWith(b) || b.Width < 380 || b.Height < 560) continue;
                    f.StartPosition = FormStartPosition.Manual;
                    f.Bounds = b;
                    // The window is maximised after Bounds is set, so un-maximising returns to the
                    // saved rectangle.
                    if (parts.Length > 4 && parts[4] == "max") f.WindowState = FormWindowState.Maximized;
                    break;
                }
            }
            catch { }
            var area = Screen.PrimaryScreen.WorkingArea;
            // The centred fallback is shrunk to the primary working area less 40 px each way. A
            // 1400 by 900 fallback on a 1366 by 728 area becomes 1326 by 688.
            if (f.StartPosition == FormStartPosition.CenterScreen)
                f.Size = new Size(Math.Min(fallback.Width, area.Width - 40), Math.Min(fallback.Height, area.Height - 40));
        }

        public static void Save(Form f)
        {
            try
            {
                // When maximised or minimised, RestoreBounds holds the normal-state rectangle,
                // which is what Restore reads back.
                var b = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
                // A borderless window leaves the previously saved placement as it is.
                if (f.FormBorderStyle == FormBorderStyle.None) return;
                Directory.CreateDirectory(Program.DataDir);
                System.IO.File.WriteAllText(File, b.X + "," + b.Y + "," + b.Width + "," + b.Height + (f.WindowState == FormWindowState.Maximized ? ",max" : ""));
            }
            catch { }
        }
    }

    /// <summary>Installs into %LocalAppData%\Programs\Sydelio — no Admin rights needed.</summary>
    internal static class Installer
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sydelio";

        private static string StartMenuLink
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Sydelio.lnk"); }
        }
        private static string DesktopLink
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Sydelio.lnk"); }
        }

        /// <summary>Copy the running exe into the install folder, set up shortcuts and
        /// registry. Returns the installed exe path.</summary>
        public static string Install(string sourceExe)
        {
            System.IO.Directory.CreateDirectory(Program.InstallDir);
            string target = System.IO.Path.Combine(Program.InstallDir, "Sydelio.exe");

            // A running copy holds a lock on its file, so park it out of the way first; the
            // parked one is deleted on the next install.
            if (System.IO.File.Exists(target))
            {
                string old = System.IO.Path.Combine(Program.InstallDir, "Sydelio.old.exe");
                try { if (System.IO.File.Exists(old)) System.IO.File.Delete(old); } catch { }
                try { System.IO.File.Move(target, old); } catch { }
            }
            // Overwrites the target. If the running exe could not be parked above, this throws and
            // Install fails.
            System.IO.File.Copy(sourceExe, target, true);

            WriteLibs(Program.InstallDir);

            // Shortcut failures are ignored, but registry failures below propagate out of Install.
            Shortcut(StartMenuLink, target);
            Shortcut(DesktopLink, target);
            RegisterLink(target);
            RegisterUninstall(target);
            return target;
        }

        /// <summary>Unpacks the embedded libraries into <paramref name="dir"/>, skipping files that already match.</summary>
        public static void WriteLibs(string dir)
        {
            var me = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string name in me.GetManifestResourceNames())
            {
                // Only resources named under "lib/" are unpacked. The prefix is stripped and the
                // rest becomes a relative path under dir.
                if (!name.StartsWith("lib/", StringComparison.Ordinal)) continue;
                string dest = System.IO.Path.Combine(dir, name.Substring(4).Replace('/', System.IO.Path.DirectorySeparatorChar));
                using (Stream src = me.GetManifestResourceStream(name))
                {
                    // A file counts as matching when its length equals the resource's; contents
                    // are not compared.
                    if (System.IO.File.Exists(dest) && new FileInfo(dest).Length == src.Length) continue;
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                    using (FileStream fs = System.IO.File.Create(dest)) src.CopyTo(fs);
                }
            }
        }

        private static void Shortcut(string lnk, string target)
        {
            try
            {
                Shell.Link(lnk, target, null, null, "Sydelio: grade any chart, journal your trades");
            }
            catch { }
        }

        private static void RegisterLink(string target)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Program.Scheme))
            {
                k.SetValue("", "URL:Sydelio");
                // The empty "URL Protocol" value is what marks this key as a link handler.
                k.SetValue("URL Protocol", "");
                using (var icon = k.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + target + "\",0");
                // Windows puts the whole link in place of %1. It is quoted so a link with spaces
                // arrives as one argument.
                using (var cmd = k.CreateSubKey(@"shell\open\command"))
                    cmd.SetValue("", "\"" + target + "\" \"%1\"");
            }
        }

        private static void RegisterUninstall(string target)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Sydelio");
                k.SetValue("DisplayVersion", Program.Version);
                k.SetValue("Publisher", "Sydelio");
                k.SetValue("DisplayIcon", "\"" + target + "\",0");
                k.SetValue("InstallLocation", Program.InstallDir);
                k.SetValue("UninstallString", "\"" + target + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + target + "\" --uninstall --quiet");
                k.SetValue("URLInfoAbout", "https://sydelio.example");
                k.SetValue("HelpLink", "https://sydelio.example/download/");
                // NoModify and NoRepair hide those buttons in the installed apps list, leaving
                // only uninstall.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in kilobytes, so this reports 4 MB.
                k.SetValue("EstimatedSize", 4 * 1024, RegistryValueKind.DWord);
                // Windows reads InstallDate as yyyyMMdd.
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        public static int Uninstall()
        {
            string[] argv = Environment.GetCommandLineArgs();
            // Quiet mode asks nothing and never deletes saved data.
            bool quiet = argv != null
                && Array.Exists(argv, delegate(string x) { return x.Equals("--quiet", StringComparison.OrdinalIgnoreCase); });
            if (!quiet && MessageBox.Show("Remove Sydelio from this PC?", "Sydelio",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

            // No is the default button, so pressing Enter keeps the data.
            bool deleteData = !quiet && MessageBox.Show(
                "Also delete what Sydelio saved on this PC (charts, and any journal entries that aren't synced to your account)?\n\n"
                + "Choose No to keep them for next time.",
                "Sydelio", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

            // A running copy is told to quit first so its exe is no longer held when the folder is
            // removed.
            if (Single.Running()) Single.Send("quit");

            foreach (string lnk in new[] { StartMenuLink, DesktopLink })
                try { if (System.IO.File.Exists(lnk)) System.IO.File.Delete(lnk); } catch { }

            // With false, a key that is already gone is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Program.Scheme, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            Shell.StartsWithWindows = false;

            // The ping waits about two seconds so this process has exited and released its exe
            // before rmdir runs. The cmd process is separate and outlives this one.
            string cmd = "/c ping 127.0.0.1 -n 3 > nul & rmdir /s /q \"" + Program.InstallDir + "\""
                         + (deleteData && SafeForCmd(Program.DataDir) ? " & rmdir /s /q \"" + Program.DataDir + "\"" : "");
            try
            {
                // A path containing a quote, %, or line break could break out of the quoted cmd
                // argument, so in that case the install folder is left in place. The data folder
                // is checked the same way above.
                if (SafeForCmd(Program.InstallDir))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", cmd)
                    {
                        CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, UseShellExecute = false
                    });
            }
            catch { }

            if (!quiet)
                MessageBox.Show("Sydelio is removed. Thanks for trading with us.", "Sydelio",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returns 0 whether the user confirmed or cancelled.
            return 0;
        }

        private static bool SafeForCmd(string path)
        {
            return path != null && path.IndexOfAny(new[] { '"', '%', '\r', '\n' }) < 0;
        }
    }

    internal static class Native
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hwnd, int id, int mods, int key);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [StructLayout(LayoutKind.Sequential)]
        private struct TRACKMOUSEEVENT
        {
            public int cbSize;
            public uint dwFlags;
            public IntPtr hwnd;
            public uint dwHoverTime;
        }

        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT e);

        public static void DarkTitle(IntPtr hwnd)
        {
            try
            {
                int v = 1;
                // An attribute the system doesn't know returns an error code rather than throwing,
                // so the later calls still run.
                DwmSetWindowAttribute(hwnd, 20 /* DARK_MODE */, ref v, sizeof(int));
                // caption in the page's own colour, text soft, border a touch lighter —
                // so it reads as part of the app instead of a separate bar
                int mix = 722951;        // #07080B
                int txt = 16250357;      // #F5F5F7
                int line = 2235418;       // #1A1C22
                // DWM reads each colour as a COLORREF with red in the lowest byte, which is why
                // the integers don't read like the hex beside them.
                DwmSetWindowAttribute(hwnd, 35 /* CAPTION_COLOR */, ref mix, sizeof(int));
                DwmSetWindowAttribute(hwnd, 36 /* TEXT_COLOR */, ref txt, sizeof(int));
                DwmSetWindowAttribute(hwnd, 34 /* BORDER_COLOR */, ref line, sizeof(int));
            }
            catch { }
        }

        /// <summary>Make WM_NCCALCSIZE run again without moving, sizing or activating
        /// the window.</summary>
        public static void FrameChanged(IntPtr hwnd)
        {
            // NOSIZE | NOMOVE | NOZORDER | NOACTIVATE | FRAMECHANGED. Only the last one has an
            // effect; the rest keep the window as it is.
            try { SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020); }
            catch { }
        }

        // NCCALCSIZE_PARAMS is three RECTs; the proposed new client rect comes first.
        public static int RectTop(IntPtr p) { return Marshal.ReadInt32(p, 4); }
        /// <summary>
        /// Offset 4 is the top field of the first RECT, laid out as left, top, right, bottom at 4
        /// bytes each.
        /// </summary>
        public static void SetRectTop(IntPtr p, int top) { Marshal.WriteInt32(p, 4, top); }

        /// <summary>Thickness of the window's resize border, at this window's DPI.</summary>
        public static int FrameThickness(IntPtr hwnd)
        {
            try
            {
                uint dpi = GetDpiForWindow(hwnd);
                // Resize border plus padded border, both at this window's DPI. Where the per-DPI
                // call isn't available, the catch falls back to system-DPI values.
                return GetSystemMetricsForDpi(33 /* SM_CYFRAME */, dpi) + GetSystemMetricsForDpi(92 /* SM_CXPADDEDBORDER */, dpi);
            }
            catch { return GetSystemMetrics(33) + GetSystemMetrics(92); }
        }

        /// <summary>Ask for a message when the mouse leaves the non-client area.</summary>
        public static void TrackNcLeave(IntPtr hwnd)
        {
            var tme = new TRACKMOUSEEVENT
            {
                cbSize = Marshal.SizeOf(typeof(TRACKMOUSEEVENT)),
                dwFlags = 0x00000002 /* TME_LEAVE */ | 0x00000010 /* TME_NONCLIENT */,
                hwnd = hwnd
            };
            // Windows cancels tracking once it sends the leave message, so this must be called
            // again after the mouse comes back.
            try { TrackMouseEvent(ref tme); }
            catch { }
        }

        /// <summary>Runtime folder name for the process architecture.</summary>
        public static string ArchFolder()
        {
            Architecture arch = RuntimeInformation.ProcessArchitecture;
            if (arch == Architecture.X86) return "win-x86";
            if (arch == Architecture.Arm64) return "win-arm64";
            // Any other architecture gets the x64 folder.
            return "win-x64";
        }
    }

    /// <summary>Stops a second copy and hands links to the one that's open.</summary>
    internal static class Single
    {
        private static string Pipe
        {
            get
            {
                // Hashing the user name keeps each user's pipe apart on a shared machine. The uint
                // arithmetic wraps, which the hash relies on.
                string user = Environment.UserName; uint h = 2166136261; // FNV-1a, so the name is the same in every run
                foreach (char c in user) { h ^= c; h *= 16777619; }
                return "Sydelio.Desktop." + h.ToString("x8") + Tag;
            }
        }

        private static string Tag
        {
            // When SYDELIO_DATA is set, the pipe and mutex get their own names, so such a run
            // never hands off to a normal copy.
            get { return Environment.GetEnvironmentVariable("SYDELIO_DATA") != null ? ".test" : ""; }
        }

        public static string MutexName { get { return @"Local\Sydelio.Desktop.App" + Tag; } }

        public static bool Running()
        {
            Mutex self;
            // Any failure other than absence, such as access denied, counts as running. The mutex
            // is only opened and closed, never owned.
            try
            {
                if (!Mutex.TryOpenExisting(MutexName, out self)) return false;
                self.Dispose();
                return true;
            }
            catch { return true; }
        }

        public static void Send(string msg)
        {
            try
            {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", Pipe, System.IO.Pipes.PipeDirection.Out))
                {
                    // Waits at most 1.2 s for the other copy's listener. If none answers, the
                    // message is dropped silently.
                    pipe.Connect(1200);
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(msg + "\n");
                    pipe.Write(b, 0, b.Length);
                    pipe.Flush();
                }
                // After a quit, this waits so the other copy can close before the caller moves or
                // deletes files it holds.
                if (msg == "quit") System.Threading.Thread.Sleep(1200);
            }
            catch { }
        }

        public static void Listen(AppForm form)
        {
            var t = new System.Threading.Thread(delegate()
            {
                // The loop never ends. After any error it pauses 500 ms so a failing pipe doesn't
                // spin the CPU.
                while (true)
                {
                    try
                    {
                        // Only one server instance exists at a time and a new one is created after
                        // each client. A sender arriving in between waits in Connect or times out.
                        using (var server = new System.IO.Pipes.NamedPipeServerStream(Pipe, System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte))
                        {
                            server.WaitForConnection();
                            using (var reader = new System.IO.StreamReader(server, System.Text.Encoding.UTF8))
                            {
                                string msg = (reader.ReadLine() ?? "").Trim();
                                // Empty lines, lines of 8192 characters or more, and anything
                                // arriving before the form has a handle are dropped. BeginInvoke
                                // runs the handler on the UI thread.
                                if (msg.Length > 0 && msg.Length < 8192 && form.IsHandleCreated)
                                    form.BeginInvoke((Action)(delegate() { form.FromOutside(msg); }));
                            }
                        }
                    }
                    catch { System.Threading.Thread.Sleep(500); }
                }
            });
            // A background thread, so it doesn't keep the process alive after the window closes.
            t.IsBackground = true;
            t.Name = "sydelio-pipe";
            t.Start();
        }
    }
}
