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
        /// The single secondary window that Show reuses. It stays set after the window is closed,
        /// so IsDisposed is what tells a closed window apart from an open one.
        /// </summary>
        private static PageForm last;
        /// <summary>
        /// The control's background uses the same dark colour as the form's BackColor, so the area
        /// stays dark until the page paints.
        /// </summary>
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(7, 8, 11) };

        /// <summary>Open <paramref name="url"/>: reuse the open window if there is one.</summary>
        public static void Show(string url)
        {
            // While a page window is open, a new url goes to that window instead of opening
            // another.
            if (last != null && !last.IsDisposed)
            {
                // CoreWebView2 is null until the Load handler's await finishes, so a call made
                // before then only brings the window forward and does not navigate it.
                last.web.CoreWebView2?.Navigate(url);
                last.Activate();
                return;
            }
            // A new window is made only when none has been opened yet or the last one was closed.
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
            // The window cascades 40 pixels right of and below the main window; for example, a
            // main window at (200,100) puts this one at (240,140). With no main window it opens at
            // (80,80).
            Location = main != null ? new Point(main.Left + 40, main.Top + 40) : new Point(80, 80);
            Controls.Add(web);
            Load += async (s, e) =>
            {
                // CoreWebView2 can only be used after this await, so Setup, the title hook and the
                // first navigation all have to wait for it. The environment comes from
                // AppForm.Env.
                await web.EnsureCoreWebView2Async(AppForm.Env);
                AppForm.Setup(web.CoreWebView2);
                // A blank or whitespace-only page title falls back to "Sydelio".
                web.CoreWebView2.DocumentTitleChanged += (o, a) => Text = string.IsNullOrWhiteSpace(web.CoreWebView2.DocumentTitle) ? "Sydelio" : web.CoreWebView2.DocumentTitle;
                web.CoreWebView2.Navigate(url);
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // DarkTitle needs a window handle, so it runs here after base has created one. It runs
            // again on any later handle re-creation.
            Native.DarkTitle(Handle);
        }
    }

    /// <summary>Remembers where the window was, so it reopens where it was left. The default
    /// is a little smaller than a full screen and centred.</summary>
    internal static class WindowPlace
    {
        /// <summary>
        /// Holds "x,y,width,height" with an optional ",max" fifth field, in the form Save writes.
        /// </summary>
        private static string File { get { return Path.Combine(Program.DataDir, "window.txt"); } }

        public static void Restore(Form f, Size fallback)
        {
            // Starting from a centred window at the fallback size means any failure below leaves
            // that default in place.
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Size = fallback;
            try
            {
                // A missing file, fewer than four fields or a non-number makes this throw into the
                // empty catch, which leaves the centred fallback.
                var parts = System.IO.File.ReadAllText(File).Split(',');
                var b = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                foreach (Screen s in Screen.AllScreens)
                {
                    // A saved rectangle is used only if it overlaps some screen's working area and
                    // is at least 380 wide and 560 tall. A window last left on a monitor that is
                    // no longer attached meets no screen and is centred again.
                    if (!s.WorkingArea.IntersectsWith(b) || b.Width < 380 || b.Height < 560) continue;
                    f.StartPosition = FormStartPosition.Manual;
                    f.Bounds = b;
                    // For example, "100,50,1200,800,max" restores those normal bounds and then
                    // maximizes the window over them.
                    if (parts.Length > 4 && parts[4] == "max") f.WindowState = FormWindowState.Maximized;
                    break;
                }
            }
            catch { }
            var area = Screen.PrimaryScreen.WorkingArea;
            // Only a centred start is clamped, to 40 pixels less than the primary working area in
            // each direction. For example, a 1400x900 fallback on a 1366x728 area becomes
            // 1326x688.
            if (f.StartPosition == FormStartPosition.CenterScreen)
                f.Size = new Size(Math.Min(fallback.Width, area.Width - 40), Math.Min(fallback.Height, area.Height - 40));
        }

        public static void Save(Form f)
        {
            try
            {
                // When the window is maximized or minimized, RestoreBounds gives its normal-state
                // rectangle, so that is what gets stored. The ",max" flag records the state
                // separately.
                var b = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
                // A borderless window's placement is never written, so the file keeps whatever an
                // earlier save stored.
                if (f.FormBorderStyle == FormBorderStyle.None) return;
                Directory.CreateDirectory(Program.DataDir);
                // For example, a maximized window whose normal bounds are 100,50,1200,800 writes
                // "100,50,1200,800,max".
                System.IO.File.WriteAllText(File, b.X + "," + b.Y + "," + b.Width + "," + b.Height + (f.WindowState == FormWindowState.Maximized ? ",max" : ""));
            }
            catch { }
        }
    }

    /// <summary>The app's own switches, kept in DataDir\settings.txt beside window.txt, one
    /// name=true|false a line.</summary>
    internal static class Settings
    {
        /// <summary>
        /// Shares DataDir with window.txt. The file exists only after the first Set.
        /// </summary>
        private static string File { get { return Path.Combine(Program.DataDir, "settings.txt"); } }

        /// <summary>A missing or unreadable file, or a name not in it, gives the fallback.</summary>
        public static bool Get(string name, bool fallback)
        {
            try
            {
                // Names match ordinally, so case counts. The "=" after the name stops "dark" from
                // matching a "darker=" line.
                foreach (string line in System.IO.File.ReadAllLines(File))
                {
                    bool v;
                    // bool.TryParse accepts any letter case. A line whose value does not parse is
                    // skipped, so a later line for the same name can still answer.
                    if (line.StartsWith(name + "=", StringComparison.Ordinal) && bool.TryParse(line.Substring(name.Length + 1), out v)) return v;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>Rewrites the file with the name's new value; the other lines stay.</summary>
        public static void Set(string name, bool value)
        {
            var lines = new List<string>();
            try
            {
                foreach (string line in System.IO.File.ReadAllLines(File))
                    if (!line.StartsWith(name + "=", StringComparison.Ordinal)) lines.Add(line);
            }
            catch { }
            lines.Add(name + "=" + (value ? "true" : "false"));
            try
            {
                Directory.CreateDirectory(Program.DataDir);
                // A failed write is ignored. Get keeps returning whatever the file still holds.
                System.IO.File.WriteAllLines(File, lines);
            }
            catch { }
        }
    }

    /// <summary>Context menus in the app's dark colours, for the main and tray menus.</summary>
    internal static class DarkMenu
    {
        /// <summary>
        /// The strip's BackColor and the colour table's drop-down background both use Ink, so the
        /// two agree.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(7, 8, 11);

        public static ContextMenuStrip Make()
        {
            // Each call builds a new strip with its own renderer and colour table.
            return new ContextMenuStrip
            {
                Renderer = new ToolStripProfessionalRenderer(new Colors()),
                BackColor = Ink,
                ForeColor = Color.FromArgb(245, 245, 247)
            };
        }

        /// <summary>
        /// Any colour not overridden here keeps the stock professional value.
        /// </summary>
        private class Colors : ProfessionalColorTable
        {
            private static readonly Color Lit = Color.FromArgb(38, 40, 48);
            private static readonly Color Line = Color.FromArgb(26, 28, 34);
            // The check glyph is dark, so it sits on the app's lime to be seen.
            private static readonly Color Lime = Color.FromArgb(184, 245, 0);

            public override Color ToolStripDropDownBackground { get { return Ink; } }
            /// <summary>
            /// All three image-margin stops are Ink, so the icon column blends into the menu
            /// instead of showing a lighter stripe.
            /// </summary>
            public override Color ImageMarginGradientBegin { get { return Ink; } }
            public override Color ImageMarginGradientMiddle { get { return Ink; } }
            public override Color ImageMarginGradientEnd { get { return Ink; } }
            public override Color MenuBorder { get { return Line; } }
            /// <summary>
            /// A hovered item is filled and bordered in the same Lit colour, so the highlight has
            /// no visible edge.
            /// </summary>
            public override Color MenuItemBorder { get { return Lit; } }
            public override Color MenuItemSelected { get { return Lit; } }
            /// <summary>
            /// The separator's dark half is drawn in Line and its light half in the background
            /// colour, so only one thin line shows.
            /// </summary>
            public override Color SeparatorDark { get { return Line; } }
            public override Color SeparatorLight { get { return Ink; } }
            public override Color CheckBackground { get { return Lime; } }
            /// <summary>
            /// The selected and pressed check states also use Lime, so the glyph keeps its backing
            /// while hovered or clicked.
            /// </summary>
            public override Color CheckSelectedBackground { get { return Lime; } }
            public override Color CheckPressedBackground { get { return Lime; } }
        }
    }

    /// <summary>Installs into %LocalAppData%\Programs\Sydelio — no Admin rights needed.</summary>
    internal static class Installer
    {
        /// <summary>
        /// Written by RegisterUninstall and removed by Uninstall. Windows lists installed programs
        /// from keys under this path.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Sydelio";

        private static string StartMenuLink
        {
            // The current user's Start menu Programs folder, so no machine-wide location is
            // touched.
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
                // Any earlier parked copy is deleted first so the Move below has a free name. Both
                // steps swallow errors.
                string old = System.IO.Path.Combine(Program.InstallDir, "Sydelio.old.exe");
                try { if (System.IO.File.Exists(old)) System.IO.File.Delete(old); } catch { }
                try { System.IO.File.Move(target, old); } catch { }
            }
            // Overwrites the target. If the move failed because the file is still locked, this
            // copy throws and the exception reaches the caller.
            System.IO.File.Copy(sourceExe, target, true);

            // The libraries are unpacked beside the installed exe, which is where Program.LibDir
            // points once running installed.
            WriteLibs(Program.InstallDir);

            // Shortcut swallows its own errors. RegisterLink and RegisterUninstall do not, so
            // after the copy only the registry steps can stop an install.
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
                // Only resources named "lib/..." are unpacked. The four-character prefix is cut
                // and forward slashes become the path separator, so "lib/a/b.dll" becomes
                // dir\a\b.dll.
                if (!name.StartsWith("lib/", StringComparison.Ordinal)) continue;
                string dest = System.IO.Path.Combine(dir, name.Substring(4).Replace('/', System.IO.Path.DirectorySeparatorChar));
                using (Stream src = me.GetManifestResourceStream(name))
                {
                    // A file already there with the same byte length counts as matching and is not
                    // rewritten.
                    if (System.IO.File.Exists(dest) && new FileInfo(dest).Length == src.Length) continue;
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                    // File.Create truncates an existing file before the resource is copied in.
                    using (FileStream fs = System.IO.File.Create(dest)) src.CopyTo(fs);
                }
            }
        }

        private static void Shortcut(string lnk, string target)
        {
            try
            {
                // Arguments and working folder are passed as null, so MakeLink leaves both unset.
                Shell.Link(lnk, target, null, null, "Sydelio: grade any chart, journal your trades");
            }
            catch { }
        }

        private static void RegisterLink(string target)
        {
            // The scheme is registered under the current user's Classes key, which needs no admin
            // rights.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Program.Scheme))
            {
                k.SetValue("", "URL:Sydelio");
                // An empty "URL Protocol" value is what makes Windows treat this key as a URL
                // scheme rather than a file type.
                k.SetValue("URL Protocol", "");
                using (var icon = k.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + target + "\",0");
                // Both the exe path and %1 are quoted, so a link containing spaces arrives as one
                // argument. Program.Main picks it out by its "sydelio:" prefix.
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
                // Both commands rerun this exe with --uninstall; the quiet one adds --quiet, which
                // Uninstall reads from the command line itself.
                k.SetValue("UninstallString", "\"" + target + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + target + "\" --uninstall --quiet");
                k.SetValue("URLInfoAbout", "https://sydelio.example");
                k.SetValue("HelpLink", "https://sydelio.example/download/");
                // A DWORD of 1 hides the Modify and Repair choices.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is counted in kilobytes, so 4 * 1024 reports about 4 MB.
                k.SetValue("EstimatedSize", 4 * 1024, RegistryValueKind.DWord);
                // The install date is stored as eight digits, year then month then day.
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        public static int Uninstall()
        {
            // Main passes no arguments to Uninstall, so it reads the process command line
            // directly.
            string[] argv = Environment.GetCommandLineArgs();
            bool quiet = argv != null
                && Array.Exists(argv, delegate(string x) { return x.Equals("--quiet", StringComparison.OrdinalIgnoreCase); });
            // A quiet run skips both questions, and deleteData stays false, so saved data is
            // always kept.
            if (!quiet && MessageBox.Show("Remove Sydelio from this PC?", "Sydelio",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

            // Button2 is the default, so pressing Enter keeps the data.
            bool deleteData = !quiet && MessageBox.Show(
                "Also delete what Sydelio saved on this PC (charts, and any journal entries that aren't synced to your account)?\n\n"
                + "Choose No to keep them for next time.",
                "Sydelio", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

            // A running copy is told to quit, and Send then waits, so that copy's files in
            // InstallDir are free before removal.
            if (SingleInstance.Running()) SingleInstance.Send("quit");

            // Each shortcut delete has its own catch, so one failure does not stop the other.
            foreach (string lnk in new[] { StartMenuLink, DesktopLink })
                try { if (System.IO.File.Exists(lnk)) System.IO.File.Delete(lnk); } catch { }

            // The false argument means a key that is already gone is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + Program.Scheme, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            // Removes the Run value, so a login no longer starts the app.
            Shell.StartsWithWindows = false;

            // cmd.exe outlives this process. The ping with -n 3 waits about two seconds, giving
            // this exe time to exit and release its own file before rmdir removes the install
            // folder. DataDir is added only when the user chose Yes and its path passes
            // SafeForCmd.
            string cmd = "/c ping 127.0.0.1 -n 3 > nul & rmdir /s /q \"" + Program.InstallDir + "\""
                         + (deleteData && SafeForCmd(Program.DataDir) ? " & rmdir /s /q \"" + Program.DataDir + "\"" : "");
            try
            {
                // If InstallDir fails the check, no cmd.exe is started and nothing is removed from
                // disk.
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
            return 0;
        }

        private static bool SafeForCmd(string path)
        {
            // Returns false for null, and for a path containing a double quote, percent sign, CR
            // or LF. These characters would end the quoted path or be expanded or split by
            // cmd.exe.
            return path != null && path.IndexOfAny(new[] { '"', '%', '\r', '\n' }) < 0;
        }
    }

    /// <summary>The Windows shell: the taskbar's id and jump list, shortcuts, and starting with
    /// Windows.</summary>
    internal static class Shell
    {
        // One id for every copy, so the taskbar keeps the window and the jump list together.
        private const string AppId = "Sydelio.Desktop";
        /// <summary>
        /// Read and written by StartsWithWindows.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [DllImport("shell32.dll")]
        private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);

        public static void Identify()
        {
            // The HRESULT is ignored, and the catch keeps start-up going if the call cannot be
            // made at all.
            try { SetCurrentProcessExplicitAppUserModelID(AppId); }
            catch { }
        }

        /// <summary>The jump list's tasks: the tray menu's destinations, as sydelio: links.</summary>
        public static void JumpList(string exe)
        {
            try
            {
                // Both objects come from Create, so a missing shell class throws into the outer
                // catch and no list is built.
                var list = (ICustomDestinationList)Create("77f10cf0-3db5-4966-b520-b7c54fd35ed6");
                var tasks = (IObjectCollection)Create("2d3468c1-36a7-43b6-ac24-d3f02fd9607a");
                // The same id as Identify, so the list belongs to the taskbar button this process
                // uses.
                list.SetAppID(AppId);
                uint slots;
                Guid array = typeof(IObjectArray).GUID;
                // BeginList must come before tasks are added, and CommitList closes it. The slot
                // count is not used.
                list.BeginList(out slots, ref array);
                foreach (var t in new[] { new[] { "Log a trade", "sydelio://open/?go=log" }, new[] { "Analyze a chart", "sydelio://open/?go=analyze" },
                                          new[] { "Markets", "sydelio://markets" }, new[] { "News", "sydelio://news" } })
                {
                    // The quoted sydelio: link becomes the shortcut's argument. A task therefore
                    // starts the exe with that link, and a second start hands it to the running
                    // copy.
                    var link = MakeLink(exe, "\"" + t[1] + "\"", Path.GetDirectoryName(exe), t[0]);
                    // Tasks show the link's title, which only the property store holds.
                    var key = new PropertyKey { fmtid = new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), pid = 2 };
                    var title = new PropVariant { vt = 31 /* VT_LPWSTR */, p = Marshal.StringToCoTaskMemUni(t[0]) };
                    // The unmanaged title string is freed in finally, whether or not the property
                    // store calls throw.
                    try
                    {
                        var store = (IPropertyStore)link;
                        store.SetValue(ref key, ref title);
                        store.Commit();
                    }
                    finally { Marshal.FreeCoTaskMem(title.p); }
                    tasks.AddObject(link);
                }
                // The four tasks are added together and only take effect once CommitList succeeds.
                // Any failure before then leaves the earlier list as it was.
                list.AddUserTasks((IObjectArray)tasks);
                list.CommitList();
            }
            catch { }
        }

        /// <summary>Writes a .lnk; null leaves that part out. Errors reach the caller.</summary>
        public static void Link(string lnk, string target, string arguments, string workingFolder, string description)
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)MakeLink(target, arguments, workingFolder, description)).Save(lnk, true);
        }

        private static IShellLinkW MakeLink(string target, string arguments, string workingFolder, string description)
        {
            // Every link gets its icon from index 0 of its own target.
            var link = (IShellLinkW)Create("00021401-0000-0000-C000-000000000046");
            link.SetPath(target);
            if (arguments != null) link.SetArguments(arguments);
            if (workingFolder != null) link.SetWorkingDirectory(workingFolder);
            if (description != null) link.SetDescription(description);
            link.SetIconLocation(target, 0);
            return link;
        }

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int context, ref Guid iid,
            [MarshalAs(UnmanagedType.IUnknown)] out object instance);

        /// <summary>A shell object, made through ole32 so that where COM is missing the call
        /// throws like any other Windows call.</summary>
        private static object Create(string clsid)
        {
            // Asking for IUnknown lets the caller cast the result to any interface the object
            // supports.
            Guid c = new Guid(clsid), unknown = new Guid("00000000-0000-0000-C000-000000000046");
            object o;
            // A failing HRESULT becomes a .NET exception here, which callers either catch or let
            // through.
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref c, IntPtr.Zero, 1 /* CLSCTX_INPROC_SERVER */, ref unknown, out o));
            return o;
        }

        /// <summary>The "Sydelio" value under HKCU's Run key, which starts us with --background.</summary>
        public static bool StartsWithWindows
        {
            get
            {
                // Returns false when the key or the value is missing, and also on any registry
                // error.
                try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("Sydelio") != null; }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // Stores the current exe's path with --background, so a login start hands
                        // nothing over and stays quiet if a copy is already running.
                        if (value) k.SetValue("Sydelio", "\"" + Program.ExePath + "\" --background");
                        else k.DeleteValue("Sydelio", false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Matches the native layout: a GUID followed by a 32-bit property id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PropertyKey { public Guid fmtid; public uint pid; }

        // A PROPVARIANT holding one pointer: 16 bytes on 32-bit, 24 on 64-bit.
        [StructLayout(LayoutKind.Sequential)]
        private struct PropVariant { public ushort vt, r1, r2, r3; public IntPtr p, p2; }

        /// <summary>
        /// COM calls go by slot, so these members must stay in the interface's declared order.
        /// Removing or reordering one sends every later call to the wrong method; the same holds
        /// for each interface below.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath(StringBuilder file, int max, IntPtr data, uint flags);
            void GetIDList(out IntPtr pidl);
            void SetIDList(IntPtr pidl);
            void GetDescription(StringBuilder name, int max);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory(StringBuilder dir, int max);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments(StringBuilder args, int max);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int show);
            void SetShowCmd(int show);
            void GetIconLocation(StringBuilder path, int max, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// JumpList only calls SetValue and Commit; the other members hold their slots.
        /// </summary>
        [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyStore
        {
            void GetCount(out uint count);
            void GetAt(uint index, out PropertyKey key);
            void GetValue(ref PropertyKey key, out PropVariant value);
            void SetValue(ref PropertyKey key, ref PropVariant value);
            void Commit();
        }

        [ComImport, Guid("92CA9DCD-5622-4bba-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IObjectArray
        {
            void GetCount(out uint count);
            void GetAt(uint index, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object item);
        }

        [ComImport, Guid("5632b1a4-e38a-400a-928a-d4cd63230295"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IObjectCollection
        {
            // IObjectArray's two come first.
            void GetCount(out uint count);
            void GetAt(uint index, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object item);
            void AddObject([MarshalAs(UnmanagedType.Interface)] object item);
            void AddFromArray(IObjectArray items);
            void RemoveObjectAt(uint index);
            void Clear();
        }

        [ComImport, Guid("6332debf-87b5-4670-90c0-5e57b408a49e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICustomDestinationList
        {
            void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string id);
            /// <summary>
            /// JumpList does not use the returned object.
            /// </summary>
            [return: MarshalAs(UnmanagedType.Interface)]
            object BeginList(out uint minSlots, ref Guid iid);
            void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string category, IObjectArray items);
            void AppendKnownCategory(int category);
            void AddUserTasks(IObjectArray items);
            void CommitList();
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetRemovedDestinations(ref Guid iid);
            void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string id);
            void AbortList();
        }
    }

    /// <summary>Finds, fetches and starts a newer Sydelio.exe, which installs itself.</summary>
    internal static class Updater
    {
        /// <summary>
        /// Created once, by the first Start call.
        /// </summary>
        private static System.Windows.Forms.Timer timer;
        /// <summary>
        /// Set while a check runs, so a second call returns at once instead of running alongside.
        /// </summary>
        private static bool checking;
        /// <summary>The newest version a check has asked about in this run; a quiet check asks
        /// once per version.</summary>
        private static Version offered;

        /// <summary>Deletes what an earlier update left; a file still held stays for next time.</summary>
        public static void Tidy()
        {
            // The recursive delete fails if anything in the folder is held, and the folder then
            // waits for a later start.
            try { Directory.Delete(Path.Combine(Program.DataDir, "update"), true); } catch { }
            try { System.IO.File.Delete(Path.Combine(Program.InstallDir, "Sydelio.old.exe")); } catch { }
        }

        /// <summary>A quiet check a minute after start, then every six hours.</summary>
        public static void Start(AppForm form)
        {
            // Any later Start is a no-op, so only one timer ever runs.
            if (timer != null) return;
            timer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            // The first tick comes after 60,000 ms. That tick stretches the interval to
            // 6*60*60*1000 = 21,600,000 ms, six hours, for every later tick.
            timer.Tick += (s, e) => { timer.Interval = 6 * 60 * 60 * 1000; CheckNow(form, false); };
            timer.Start();
        }

        /// <summary>Reads desktop/latest.txt from the app's origin: the newest version on the first
        /// line, the new exe's address (absolute, or relative to the file) on the second.</summary>
        public static async void CheckNow(AppForm form, bool asked)
        {
            // Only one check runs at a time.
            if (checking) return;
            checking = true;
            try
            {
                // Only the scheme, host and port of AppUri are kept, so any path or query in
                // SYDELIO_URL is dropped and latest.txt is fetched from the site root.
                var list = new Uri(Program.AppUri.GetLeftPart(UriPartial.Authority) + "/desktop/latest.txt");
                using (var http = new HttpClient())
                {
                    // Splitting on '\n' leaves any '\r' on the line, and Trim removes it.
                    string[] lines = (await http.GetStringAsync(list)).Split('\n');
                    // A first line that is not a version, or a missing second line, throws into
                    // the catch below.
                    var latest = new Version(lines[0].Trim());
                    // A relative second line resolves against latest.txt's own address; for
                    // example, "files/Sydelio.exe" becomes /desktop/files/Sydelio.exe on the same
                    // host. An absolute address is used as is.
                    var exe = new Uri(list, lines[1].Trim());
                    if (latest <= new Version(Program.Version))
                    {
                        if (asked) MessageBox.Show(form, "Sydelio " + Program.Version + " is up to date.", "Sydelio",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // A quiet check stays silent about a version it has already offered in this
                    // run. A check the user asked for always offers.
                    if (!asked && latest == offered) return;
                    // This is recorded before the answer, so declining also counts as offered.
                    offered = latest;
                    if (MessageBox.Show(form, "Sydelio " + latest + " is out (you have " + Program.Version + "). Install it now?",
                            "Sydelio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                    // The new copy installs itself through Program.Main's first-run path.
                    string dir = Path.Combine(Program.DataDir, "update");
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, "Sydelio.exe");
                    // The whole file is downloaded into memory before being written, and it
                    // replaces any earlier download.
                    System.IO.File.WriteAllBytes(file, await http.GetByteArrayAsync(exe));
                    // The new copy is started and not waited for. It does not run from the install
                    // folder, so its Main goes on to install it.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = dir });
                }
            }
            catch (Exception ex)
            {
                // Errors in a quiet check are silent. Only a check the user asked for reports
                // them.
                if (asked) MessageBox.Show(form, "Sydelio couldn't check for updates (" + ex.Message + ").", "Sydelio",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { checking = false; }
        }
    }

    internal static class Native
    {
        // Window messages and hit-test answers AppForm and TitleBar work with.
        public const int WM_NCCALCSIZE = 0x0083;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_NCMOUSEMOVE = 0x00A0;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_NCLBUTTONUP = 0x00A2;
        public const int WM_NCMOUSELEAVE = 0x02A2;
        public const int HTTRANSPARENT = -1;
        public const int HTCLIENT = 1;
        public const int HTCAPTION = 2;
        public const int HTMAXBUTTON = 9;
        public const int HTTOP = 12;
        public const int HTTOPLEFT = 13;
        public const int HTTOPRIGHT = 14;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Public so that callers elsewhere can register and release global hotkeys.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hwnd, int id, int mods, int key);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Not present on every Windows version. FrameThickness catches the failed lookup and falls
        /// back.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Its layout must match the native struct, and TrackNcLeave sets cbSize to its marshalled
        /// size.
        /// </summary>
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
            // The DWM results are ignored, so an attribute this Windows does not support leaves
            // that part of the frame at its default. The catch covers a call that cannot be made
            // at all.
            try
            {
                int v = 1;
                DwmSetWindowAttribute(hwnd, 20 /* DARK_MODE */, ref v, sizeof(int));
                // caption in the page's own colour, text soft, border a touch lighter —
                // so it reads as part of the app instead of a separate bar
                int caption = 722951;    // #07080B
                int txt = 16250357;      // #F5F5F7
                int line = 2235418;       // #1A1C22
                DwmSetWindowAttribute(hwnd, 35 /* CAPTION_COLOR */, ref caption, sizeof(int));
                DwmSetWindowAttribute(hwnd, 36 /* TEXT_COLOR */, ref txt, sizeof(int));
                DwmSetWindowAttribute(hwnd, 34 /* BORDER_COLOR */, ref line, sizeof(int));
            }
            catch { }
        }

        /// <summary>Make WM_NCCALCSIZE run again without moving, sizing or activating
        /// the window.</summary>
        public static void FrameChanged(IntPtr hwnd)
        {
            try { SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020); }
            catch { }
        }

        // NCCALCSIZE_PARAMS is three RECTs; the proposed new client rect comes first.
        public static int RectTop(IntPtr p) { return Marshal.ReadInt32(p, 4); }
        /// <summary>
        /// The first RECT is laid out as left, top, right, bottom ints, so offset 4 is its top.
        /// Writing it moves where the client area begins.
        /// </summary>
        public static void SetRectTop(IntPtr p, int top) { Marshal.WriteInt32(p, 4, top); }

        /// <summary>Thickness of the window's resize border, at this window's DPI.</summary>
        public static int FrameThickness(IntPtr hwnd)
        {
            try
            {
                uint dpi = GetDpiForWindow(hwnd);
                // The result is the sum of the resize frame and the padded border, both measured
                // at the window's own DPI.
                return GetSystemMetricsForDpi(33 /* SM_CYFRAME */, dpi) + GetSystemMetricsForDpi(92 /* SM_CXPADDEDBORDER */, dpi);
            }
            catch { return GetSystemMetrics(33) + GetSystemMetrics(92); }
        }

        /// <summary>Ask for a message when the mouse leaves the non-client area.</summary>
        public static void TrackNcLeave(IntPtr hwnd)
        {
            // cbSize must be set to the struct's size for the call to be accepted.
            var tme = new TRACKMOUSEEVENT
            {
                cbSize = Marshal.SizeOf(typeof(TRACKMOUSEEVENT)),
                dwFlags = 0x00000002 /* TME_LEAVE */ | 0x00000010 /* TME_NONCLIENT */,
                hwnd = hwnd
            };
            try { TrackMouseEvent(ref tme); }
            catch { }
        }

        /// <summary>Runtime folder name for the process architecture.</summary>
        public static string ArchFolder()
        {
            Architecture arch = RuntimeInformation.ProcessArchitecture;
            if (arch == Architecture.X86) return "win-x86";
            if (arch == Architecture.Arm64) return "win-arm64";
            // Every architecture other than X86 and Arm64, X64 included, maps to "win-x64".
            return "win-x64";
        }
    }

    /// <summary>Stops a second copy and hands links to the one that's open.</summary>
    internal static class SingleInstance
    {
        private static string Pipe
        {
            get
            {
                // The uint multiply wraps on overflow, since the default context is unchecked.
                // Each 16-bit character is mixed in whole, and the result is written as eight hex
                // digits.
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

        /// <summary>
        /// The Local\ prefix puts the mutex in the current session's namespace.
        /// </summary>
        public static string MutexName { get { return @"Local\Sydelio.Desktop.App" + Tag; } }

        public static bool Running()
        {
            Mutex self;
            try
            {
                if (!Mutex.TryOpenExisting(MutexName, out self)) return false;
                // Closes only the handle opened here; the owning copy keeps its mutex.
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
                    // Waits up to 1200 ms for a listener. With no copy listening this throws, and
                    // the empty catch drops the message.
                    pipe.Connect(1200);
                    // The message ends with a newline because Listen reads exactly one line.
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(msg + "\n");
                    pipe.Write(b, 0, b.Length);
                    pipe.Flush();
                }
                // After "quit", the caller pauses 1200 ms so the receiving copy has time to close
                // before the caller goes on.
                if (msg == "quit") System.Threading.Thread.Sleep(1200);
            }
            catch { }
        }

        public static void Listen(AppForm form)
        {
            var t = new System.Threading.Thread(delegate()
            {
                while (true)
                {
                    try
                    {
                        // Allows one server instance at a time. A new server is made for each
                        // message after the previous client disconnects.
                        using (var server = new System.IO.Pipes.NamedPipeServerStream(Pipe, System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte))
                        {
                            server.WaitForConnection();
                            using (var reader = new System.IO.StreamReader(server, System.Text.Encoding.UTF8))
                            {
                                // Only the first line of a connection is used, with surrounding
                                // whitespace trimmed.
                                string msg = (reader.ReadLine() ?? "").Trim();
                                // Messages from 1 to 8191 characters are accepted, and only once
                                // the form has a handle. BeginInvoke runs FromOutside on the UI
                                // thread without blocking this loop.
                                if (msg.Length > 0 && msg.Length < 8192 && form.IsHandleCreated)
                                    form.BeginInvoke((Action)(delegate() { form.FromOutside(msg); }));
                            }
                        }
                    }
                    catch { System.Threading.Thread.Sleep(500); }
                }
            });
            // As a background thread it does not keep the process alive once the message loop
            // ends. Any pipe error waits 500 ms before the loop tries again.
            t.IsBackground = true;
            t.Name = "sydelio-pipe";
            t.Start();
        }
    }
}
