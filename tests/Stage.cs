using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

// One window world at a time: Mono's WinForms is not for several UI threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Sydelio.Tests
{
    // What every test stands on: SYDELIO_DATA in a temporary folder, and stubs/app served on
    // 127.0.0.1 as SYDELIO_URL. Set before anything touches Program, which reads them once.
    static class Stage
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "sydelio-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Data = Path.Combine(Root, "data");
        public static readonly string App = Path.Combine(Root, "app");
        public static readonly int Port = FreePort();
        static Process server;

        static Stage()
        {
            Directory.CreateDirectory(Data);
            foreach (var f in Directory.GetFiles(Path.Combine(Bin, "app"), "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(App, f.Substring(Path.Combine(Bin, "app").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Environment.SetEnvironmentVariable("SYDELIO_DATA", Data);
            Environment.SetEnvironmentVariable("SYDELIO_URL", "http://127.0.0.1:" + Port + "/");
            Serve(true);
            Libs();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Serve(false);
        }

        // As Main sets it; kept out of the static constructor so Program is first touched here.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Libs() { Sydelio.Desktop.Program.LibDir = Bin; }

        public static string Bin => Path.GetDirectoryName(typeof(Stage).Assembly.Location);

        public static void Init() { }

        public static void Serve(bool on)
        {
            if (server != null) { try { server.Kill(); server.WaitForExit(); } catch { } server = null; }
            if (!on) return;
            server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory " + App + " " + Port)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            Until(() => { try { using (var c = new TcpClient("127.0.0.1", Port)) return true; } catch { return false; } });
        }

        /// <summary>Ends the copies of Sydelio started from <paramref name="exe"/>.</summary>
        public static void Stop(string exe)
        {
            Thread.Sleep(2000);
            Process.Start(new ProcessStartInfo("pkill", "-f " + exe) { UseShellExecute = false }).WaitForExit();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Runs the message loop until <paramref name="done"/>, five seconds at most.</summary>
        public static void Until(Func<bool> done, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static string LastScript()
        {
            lock (CoreWebView2.Scripts) return CoreWebView2.Scripts.LastOrDefault();
        }
    }
}

namespace Sydelio.Tests
{
    using System.Collections.Generic;
    using System.Reflection;
    using Sydelio.Desktop;
    using Xunit;

    // A test with windows: the WinForms context on its thread, fresh settings, and no window left
    // open after it.
    public abstract class Ui : IDisposable
    {
        protected Ui()
        {
            Stage.Init();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var f in new[] { "settings.txt", "window.txt" }) File.Delete(Path.Combine(Stage.Data, f));
        }

        static readonly List<AppForm> made = new List<AppForm>();

        // Tray icons left to the finalizer fail at exit under Mono.
        public void Dispose()
        {
            foreach (var f in made) Get<NotifyIcon>(f, "tray").Dispose();
            made.Clear();
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        }

        internal static AppForm New(string link = null, bool background = false)
        {
            var f = new AppForm(link, false, background);
            made.Add(f);
            return f;
        }

        /// <summary>A shown AppForm once its page has loaded.</summary>
        internal static AppForm Open(string link = null, string title = "Sydelio · Scan")
        {
            var f = New(link);
            f.Show();
            Stage.Until(() => f.Text == title);
            return f;
        }

        internal static string Page(string line) { return Microsoft.Web.WebView2.WinForms.WebView2.Page(line); }

        internal static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        internal static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        internal static void Click(ContextMenuStrip menu, string text)
        {
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text)).PerformClick();
        }

        /// <summary>Answers the message box that <paramref name="act"/> leads to; gives its text.</summary>
        internal static string Answer(DialogResult r, Action act)
        {
            string text = null;
            using (var t = new System.Windows.Forms.Timer { Interval = 50 })
            {
                t.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    text = Get<string>(box, "msgbox_text");
                    box.DialogResult = r;
                };
                t.Start();
                act();
                Stage.Until(() => text != null, 10000);
            }
            return text;
        }
    }
}
