using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Sydelio.Desktop;
using Xunit;

namespace Sydelio.Tests
{
    public class PageTests : Ui
    {
        static readonly string App = "http://127.0.0.1:" + Stage.Port;

        static CoreWebView2 Core(AppForm f) => Get<Microsoft.Web.WebView2.WinForms.WebView2>(f, "web").CoreWebView2;

        [Fact]
        public void LinksFromOutsideRunInTheAppOnceItHasLoaded()
        {
            var f = Open("sydelio://news");
            Assert.Contains("TZHub.open('news')", Stage.LastScript());
            f.FromOutside("sydelio://open/?go=journal");
            Assert.EndsWith("TZShell.go('journal')})()", Stage.LastScript());
            f.FromOutside("SYDELIO://Markets");
            Assert.Contains("TZHub.open('markets')", Stage.LastScript());
            f.FromOutside("sydelio://open/?go=nowhere&x=1");
            Stage.Until(() => Core(f).Source == App + "/?go=nowhere&x=1");
            f.FromOutside("quit");
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void SignInCodeCountsOnceAndForFifteenMinutes()
        {
            var f = Open();
            Page("post {\"t\":\"signin\",\"provider\":\"github\"}");
            Assert.Contains("Finish in your browser", Stage.LastScript());
            var code = Get<string>(f, "authCode");
            var link = "sydelio://auth?s=" + code + "#access_token=a1&refresh_token=r1";
            f.FromOutside(link);
            Assert.Contains("setSession", Stage.LastScript());
            Assert.Contains("(\"access_token=a1&refresh_token=r1\")", Stage.LastScript());
            f.FromOutside(link);
            Assert.Contains("Sign-in expired", Stage.LastScript());

            f.SignIn("google");
            f.FromOutside("sydelio://auth?s=wrong#access_token=a1&refresh_token=r1");
            Assert.Contains("Sign-in expired", Stage.LastScript());
            typeof(AppForm).GetField("authAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(f, DateTime.UtcNow.AddMinutes(-16));
            f.FromOutside("sydelio://auth?s=" + Get<string>(f, "authCode") + "#access_token=a1&refresh_token=r1");
            Assert.Contains("Sign-in expired", Stage.LastScript());
        }

        [Fact]
        public void LinksGoWhereTheyBelong()
        {
            var f = Open();
            Page("open " + App + "/?page=2");
            Stage.Until(() => Core(f).Source.EndsWith("?page=2"));
            // Elsewhere the main window doesn't go: the browser, or nowhere.
            foreach (var url in new[] { "https://example.com/", "mailto:a@example.com", "file:///etc/passwd", "ftp://example.com/" })
                Assert.EndsWith("handled", Page("open " + url));
            Page("go https://example.com/");
            Page("go " + App + "/?page=3");
            Stage.Until(() => Core(f).Source.EndsWith("?page=3"));
            Assert.Empty(Application.OpenForms.OfType<PageForm>());
            Page("open https://sydelio.net/download/");
            Assert.Single(Application.OpenForms.OfType<PageForm>());
            Assert.Null(Get<string>(f, "authCode"));
            Page("open https://accounts.google.com/o/oauth2/v2/auth?client_id=x");
            Assert.NotNull(Get<string>(f, "authCode"));
        }

        [Fact]
        public void OfflinePageRetriesAndOnlySydelioPagesAreTrusted()
        {
            Stage.Serve(false);
            try
            {
                var f = Open(title: "Sydelio");
                Stage.Until(() => Core(f).DocumentTitle == "SYDELIO");
                Assert.Equal("about:blank", Core(f).Source);
                // The offline page is no Sydelio page: it is heard only asking to retry.
                Page("post {\"t\":\"open\",\"url\":\"https://sydelio.net/x\"}");
                Assert.Empty(Application.OpenForms.OfType<PageForm>());
                Assert.Equal("permission notifications Default", Page("ask notifications"));
                Stage.Serve(true);
                Page("post {\"t\":\"retry\"}");
                Stage.Until(() => f.Text == "Sydelio · Scan");
                Assert.Equal("permission notifications Allow", Page("ask notifications"));
                Assert.Equal("permission clipboard Allow", Page("ask clipboard"));
                Page("post {\"t\":\"open\",\"url\":\"https://sydelio.net/x\"}");
                Assert.Single(Application.OpenForms.OfType<PageForm>());
                Assert.StartsWith("Sydelio ", Answer(DialogResult.No, () => Page("post {\"t\":\"update\"}")));
            }
            finally { Stage.Serve(true); }
        }

        [Fact]
        public void UpdaterSaysWhatItFoundAndInstallsANewerCopy()
        {
            var f = Open();
            var latest = Path.Combine(Stage.App, "desktop", "latest.txt");
            File.WriteAllText(latest, Program.Version + "\nSydelio.exe\n");
            Assert.Equal("Sydelio " + Program.Version + " is up to date.", Answer(DialogResult.OK, () => Updater.CheckNow(f, true)));
            File.WriteAllText(latest, "not a version\n");
            Assert.Contains("couldn't check", Answer(DialogResult.OK, () => Updater.CheckNow(f, true)));
            Stage.Serve(false);
            Assert.Contains("couldn't check", Answer(DialogResult.OK, () => Updater.CheckNow(f, true)));
            Stage.Serve(true);

            File.Copy(Path.Combine(Stage.Bin, "Sydelio.exe"), Path.Combine(Stage.App, "desktop", "Sydelio.exe"), true);
            File.WriteAllText(latest, "9.0.0\nSydelio.exe\n");
            Assert.Contains("9.0.0", Answer(DialogResult.No, () => Updater.CheckNow(f, false)));
            // A quiet check asks once a version; asked for, it asks again.
            Updater.CheckNow(f, false);
            Stage.Until(() => !(bool)typeof(Updater).GetField("checking", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), w => w.GetType().Name == "MessageBoxForm");
            Assert.Contains("9.0.0", Answer(DialogResult.Yes, () => Updater.CheckNow(f, true)));

            // The download installs itself and starts the installed copy.
            var installed = Path.Combine(Program.InstallDir, "Sydelio.exe");
            try { Stage.Until(() => File.Exists(installed), 30000); }
            finally { Stage.Stop(installed); }
            File.WriteAllText(Path.Combine(Program.InstallDir, "Sydelio.old.exe"), "");
            Updater.Tidy();
            Assert.False(Directory.Exists(Path.Combine(Stage.Data, "update")));
            Assert.False(File.Exists(Path.Combine(Program.InstallDir, "Sydelio.old.exe")));
        }
    }
}
