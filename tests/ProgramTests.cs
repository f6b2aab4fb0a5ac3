using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Sydelio.Desktop;
using Xunit;

namespace Sydelio.Tests
{
    public class ProgramTests : Ui
    {
        /// <summary>Starts a copy of the built exe the way a user would, with its own HOME and
        /// no SYDELIO_DATA.</summary>
        static Process Start(string exe, string args, string home)
        {
            var i = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            i.EnvironmentVariables["HOME"] = home;
            i.EnvironmentVariables.Remove("SYDELIO_DATA");
            // The loader finds libuser32.so in DataDir/lib only when the folder is there before mono starts.
            Directory.CreateDirectory(Path.Combine(home, ".local/share/Sydelio/lib"));
            i.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(home, ".local/share/Sydelio/lib");
            return Process.Start(i);
        }

        static string Lone(string name)
        {
            var dir = Path.Combine(Stage.Root, name);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Stage.Bin, "Sydelio.exe"), Path.Combine(dir, "Sydelio.exe"));
            return Path.Combine(dir, "Sydelio.exe");
        }

        [Fact]
        public void InstallsItselfOnFirstRunAndUninstalls()
        {
            var home = Path.Combine(Stage.Root, "home-install");
            var dir = Path.Combine(home, ".local/share/Programs/Sydelio");
            var keys = Path.Combine(home, ".mono/registry/CurrentUser/software");
            var first = Start(Lone("download"), "", home);
            try
            {
                Assert.True(first.WaitForExit(30000));
                Assert.Equal(0, first.ExitCode);
                foreach (var f in new[] { "Sydelio.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "libuser32.so" })
                    Assert.True(File.Exists(Path.Combine(dir, f)), f);
                Assert.True(Directory.Exists(Path.Combine(keys, "classes/sydelio")));
                Assert.True(Directory.Exists(Path.Combine(keys, "microsoft/windows/currentversion/uninstall/sydelio")));
            }
            finally { Stage.Stop(dir); }

            var gone = Start(Path.Combine(dir, "Sydelio.exe"), "--uninstall --quiet", home);
            Assert.True(gone.WaitForExit(30000));
            Assert.False(Directory.Exists(Path.Combine(keys, "classes/sydelio")));
            Assert.False(Directory.Exists(Path.Combine(keys, "microsoft/windows/currentversion/uninstall/sydelio")));
        }

        [Fact]
        public void PortableRunStartsAloneFromAnEmptyFolder()
        {
            var home = Path.Combine(Stage.Root, "home-portable");
            var p = Start(Lone("portable"), "--portable", home);
            try
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("completed true")) { }
                Assert.NotNull(line);
                Assert.True(File.Exists(Path.Combine(home, ".local/share/Sydelio/lib/Microsoft.Web.WebView2.WinForms.dll")));
                Assert.False(Directory.Exists(Path.Combine(home, ".local/share/Programs")));
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void PipeHandsLinesToTheRunningCopy()
        {
            var f = Open();
            SingleInstance.Listen(f);
            SingleInstance.Send("sydelio://markets");
            Stage.Until(() => Stage.LastScript().Contains("TZHub.open('markets')"));
            SingleInstance.Send("quit");
            Stage.Until(() => f.IsDisposed);
        }

        [Fact]
        public void CrashIsLoggedWithTimeAndVersion()
        {
            typeof(Program).GetMethod("Crash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { new InvalidOperationException("boom") });
            var log = File.ReadAllText(Path.Combine(Stage.Data, "crash.log"));
            Assert.Contains(" " + Program.Version + Environment.NewLine + "System.InvalidOperationException: boom", log);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), log);
        }

        [Fact]
        public void LibrariesAndSettingsKeepWhatMatches()
        {
            var dir = Path.Combine(Stage.Root, "libs");
            var core = Path.Combine(dir, "Microsoft.Web.WebView2.Core.dll");
            Installer.WriteLibs(dir);
            var length = new FileInfo(core).Length;
            File.WriteAllBytes(core, new byte[length]);
            Installer.WriteLibs(dir);
            Assert.All(File.ReadAllBytes(core), b => Assert.Equal(0, b));
            File.WriteAllBytes(core, new byte[1]);
            Installer.WriteLibs(dir);
            Assert.Equal(length, new FileInfo(core).Length);

            File.WriteAllText(Path.Combine(Stage.Data, "settings.txt"), "tray=maybe\nhotkey=false\n");
            Assert.True(Settings.Get("tray", true));
            Assert.False(Settings.Get("hotkey", true));
            Assert.True(Settings.Get("tray_told", true));
            Settings.Set("tray", false);
            Assert.Equal(new[] { "hotkey=false", "tray=false" }, File.ReadAllLines(Path.Combine(Stage.Data, "settings.txt")));
        }
    }
}
