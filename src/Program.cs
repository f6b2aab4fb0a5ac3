using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace Sydelio.Desktop
{
    internal static class Program
    {
        public const string Scheme = "sydelio";

        /// <summary>
        /// Gives major.minor.build; the revision is left out.
        /// </summary>
        public static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString(3);

        /// <summary>The page the app opens. Overridable with SYDELIO_URL.</summary>
        public static readonly string AppUrl = Environment.GetEnvironmentVariable("SYDELIO_URL")
                                               ?? "https://app.sydelio.example/?source=desktop";
        /// <summary>
        /// Built when Program is first touched, before Main runs, so SYDELIO_URL must be an
        /// absolute URI.
        /// </summary>
        public static readonly Uri AppUri = new Uri(AppUrl);

        public static readonly string LocalApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string InstallDir = Path.Combine(LocalApp, "Programs", "Sydelio");
        public static readonly string DataDir = Environment.GetEnvironmentVariable("SYDELIO_DATA")
                                                ?? Path.Combine(LocalApp, "Sydelio");
        public static string ExePath { get { return Application.ExecutablePath; } }
        public static string ExeDir { get { return Path.GetDirectoryName(ExePath); } }

        /// <summary>Where the embedded libraries are unpacked and loaded from: the install
        /// folder when running installed, otherwise <see cref="DataDir"/>\lib.</summary>
        public static string LibDir;

        [STAThread]
        private static int Main(string[] args)
        {
            Shell.Identify();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Registered before anything touches the unpacked libraries, which are not beside the
            // exe until WriteLibs has run.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            // A bug stops one window, not the app; a crash leaves a trace in crash.log.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);
            // The OR keeps the protocols already enabled and adds TLS 1.2.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
            catch { }

            // Uninstall from Programs & Features / shortcut.
            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase)) return Installer.Uninstall();

            // Trailing backslashes and letter case are ignored so the same folder always compares
            // equal.
            bool isInstalled = string.Equals(Path.GetFullPath(ExeDir).TrimEnd('\\'),
                                             Path.GetFullPath(InstallDir).TrimEnd('\\'),
                                             StringComparison.OrdinalIgnoreCase);

            // First run from anywhere but the install folder: copy ourselves there,
            // hand over, exit. The installed copy is what runs from then on.
            if (!isInstalled && !args.Contains("--portable", StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (SingleInstance.Running()) SingleInstance.Send("quit"); // replace a copy running from elsewhere
                    string installed = Installer.Install(ExePath);
                    // Started directly, not through the shell. The installed copy gets
                    // --first-run.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installed, "--first-run")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = InstallDir
                    });
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Sydelio couldn't install on this PC (" + ex.Message
                        + "). It will open without installing.", "Sydelio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // fall through: run from where we are
                }
            }

            // The first argument starting with "sydelio:", in any letter case, is taken as the
            // link; any others are ignored.
            string link = args.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

            bool created;
            // The mutex is owned from creation. created is false when another copy already holds
            // it.
            single = new Mutex(true, SingleInstance.MutexName, out created);
            if (!created)
            {
                // Already running: hand it the link (or ask it to come forward) and close;
                // a background start just closes.
                if (!args.Contains("--background", StringComparer.OrdinalIgnoreCase))
                    SingleInstance.Send(link ?? "focus");
                return 0;
            }

            // LibDir must be set before Run, since Resolve searches it first.
            LibDir = isInstalled ? InstallDir : Path.Combine(DataDir, "lib");
            // WriteLibs skips a file that already matches, so this costs little once it's done.
            try { Installer.WriteLibs(LibDir); }
            catch (Exception ex)
            {
                MessageBox.Show("Sydelio couldn't prepare its files: " + ex.Message, "Sydelio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            Updater.Tidy();

            return Run(link, args.Contains("--first-run", StringComparer.OrdinalIgnoreCase),
                             args.Contains("--background", StringComparer.OrdinalIgnoreCase));
        }

        // Held until the message loop ends, so a second start finds it.
        private static Mutex single;

        /// <summary>Kept out of Main so the libraries the window needs are only loaded
        /// once the resolver is in place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string link, bool firstRun, bool background)
        {
            var form = new AppForm(link, firstRun, background);
            SingleInstance.Listen(form);
            Application.Run(form);
            // Keeps the mutex reachable until the loop returns. Without it, the collector could
            // free it early and a second start would not see this copy running.
            GC.KeepAlive(single);
            return 0;
        }

        private static void Crash(Exception e)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // ExceptionObject may not be an Exception. Then e is null and only the time and
                // version are logged.
                File.AppendAllText(Path.Combine(DataDir, "crash.log"),
                    DateTime.Now.ToString("s") + " " + Version + Environment.NewLine + e + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string want = new AssemblyName(e.Name).Name + ".dll";
            // Searched in this order, and the first file found wins. A null entry, such as LibDir
            // before Main sets it, is skipped. Returning null lets the load fail as usual.
            string[] dirs = { LibDir, ExeDir, InstallDir, Path.Combine(DataDir, "lib") };
            foreach (string d in dirs)
            {
                if (String.IsNullOrEmpty(d)) continue;
                string p = Path.Combine(d, want);
                if (File.Exists(p)) return Assembly.LoadFrom(p);
            }
            return null;
        }
    }
}
