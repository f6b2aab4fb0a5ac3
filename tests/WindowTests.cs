/*
 * Tests the main window end to end: bounds saved in window.txt, window titles taken from page
 * titles, the main and tray menus, closing to the tray, full screen, background start, the
 * fallback when the browser runtime is absent, and hit-testing in the title bar. Each test
 * inherits Ui, so settings.txt and window.txt are deleted before it and every window is disposed
 * after it. Private members are reached by reflection through Get and Call, Page sends command
 * lines to the WebView2 control, and Stage.LastScript reads the last script the form ran.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Sydelio.Desktop;
using Xunit;

namespace Sydelio.Tests
{
    public class WindowTests : Ui
    {
        /// <summary>
        /// Single throws unless the form holds exactly one TitleBar among its direct controls.
        /// </summary>
        static TitleBar Bar(Form f) => f.Controls.OfType<TitleBar>().Single();

        [Fact]
        public void OpensTheAppUnderItsBarAndReopensWhereItWasLeft()
        {
            var f = Open();
            var bar = Bar(f);
            Assert.Equal("Scan", bar.Page);
            Assert.False(bar.CanBack);
            // Closing writes the bounds as "x,y,w,h", so these four numbers come back as
            // "30,40,700,600".
            f.Bounds = new Rectangle(30, 40, 700, 600);
            f.Close();
            Assert.Equal("30,40,700,600", File.ReadAllText(Path.Combine(Stage.Data, "window.txt")));

            // A fifth field ",max" asks for a maximized window; New reads the file in its
            // constructor, so it can be checked without showing.
            File.AppendAllText(Path.Combine(Stage.Data, "window.txt"), ",max");
            var g = New();
            Assert.Equal(new Rectangle(30, 40, 700, 600), g.Bounds);
            Assert.Equal(FormWindowState.Maximized, g.WindowState);
            // Off every screen, or smaller than the window may be: the centred default.
            foreach (var saved in new[] { "9000,9000,700,600", "30,40,300,600", "30,40,x,600" })
            {
                File.WriteAllText(Path.Combine(Stage.Data, "window.txt"), saved);
                Assert.Equal(FormStartPosition.CenterScreen, New().StartPosition);
            }
        }

        [Fact]
        public void TitlesGiveThePageName()
        {
            // Written into the served folder, so the local server hands them out at Stage.Port.
            File.WriteAllText(Path.Combine(Stage.App, "a.html"), "<title>Analyze · EURUSD</title>");
            File.WriteAllText(Path.Combine(Stage.App, "b.html"), "<title>SYDELIO · Journal</title>");
            File.WriteAllText(Path.Combine(Stage.App, "c.html"), "no title");
            var f = Open();
            var core = Get<Microsoft.Web.WebView2.WinForms.WebView2>(f, "web").CoreWebView2;
            // Each entry is "file|expected window title": "Analyze · EURUSD" gives "Sydelio ·
            // Analyze", while "SYDELIO · Journal" and a page with no title both give plain
            // "Sydelio".
            foreach (var page in new[] { "a.html|Sydelio · Analyze", "b.html|Sydelio", "c.html|Sydelio" })
            {
                var p = page.Split('|');
                Page("go http://127.0.0.1:" + Stage.Port + "/" + p[0]);
                Stage.Until(() => core.Source.EndsWith(p[0]));
                Assert.Equal(p[1], f.Text);
            }
            // The last page, c.html, has no title, so the bar shows no page name; the two earlier
            // pages give it history to go back to.
            Assert.Equal("", Bar(f).Page);
            Assert.True(Bar(f).CanBack);
            Bar(f).Fire(TitleBar.Part.Back);
            Stage.Until(() => core.Source.EndsWith("b.html") && Bar(f).CanForward);
        }

        [Fact]
        public void MainMenuRunsTheAppAndKeepsSettings()
        {
            var f = Open();
            // MainMenu builds the menu on each call; Click picks the first item whose text starts
            // with the given words.
            Click((ContextMenuStrip)Call(f, "MainMenu"), "Markets");
            Assert.Contains("TZHub.open('markets')", Stage.LastScript());
            Click((ContextMenuStrip)Call(f, "MainMenu"), "Log a trade");
            Assert.Contains("TZJot.focus()", Stage.LastScript());
            // The tray setting defaults to true, so one click turns it off.
            Click((ContextMenuStrip)Call(f, "MainMenu"), "Keep running in the tray");
            Assert.False(Settings.Get("tray", true));
            Assert.False(Shell.StartsWithWindows);
            // Each click flips start-with-Windows, so two clicks leave it as it was.
            Click((ContextMenuStrip)Call(f, "MainMenu"), "Open Sydelio when Windows starts");
            Assert.True(Shell.StartsWithWindows);
            Click((ContextMenuStrip)Call(f, "MainMenu"), "Open Sydelio when Windows starts");
            Assert.False(Shell.StartsWithWindows);
            Click((ContextMenuStrip)Call(f, "MainMenu"), "About");
            Assert.Single(Application.OpenForms.OfType<PageForm>());
        }

        [Fact]
        public void ClosingHidesToTheTrayUntilTheSettingIsOff()
        {
            var f = Open();
            // With the tray setting at its default, closing only hides the window and records that
            // the user was told.
            f.Close();
            Assert.False(f.Visible);
            Assert.True(Settings.Get("tray_told", false));
            Click((ContextMenuStrip)Call(f, "TrayMenu"), "News");
            Assert.True(f.Visible);
            Assert.Contains("TZHub.open('news')", Stage.LastScript());
            // The hotkey's message brings a hidden window back.
            f.Hide();
            // A WM_HOTKEY message handed straight to WndProc.
            Call(f, "WndProc", Message.Create(f.Handle, 0x0312, (IntPtr)0x07A0, IntPtr.Zero));
            Assert.True(f.Visible);
            // Once the tray setting is off, Close really closes and disposes the form.
            Settings.Set("tray", false);
            f.Close();
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void FullScreenHidesTheBarAndGivesTheStateBack()
        {
            var f = Open();
            // OnKeyDown is called directly, since the form may not have the keyboard focus in a
            // test.
            Call(f, "OnKeyDown", new KeyEventArgs(Keys.F11));
            Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
            Assert.False(Bar(f).Visible);
            Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
            Assert.Equal(FormWindowState.Normal, f.WindowState);
            Page("fullscreen on");
            Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
            Page("fullscreen off");
            Assert.True(Bar(f).Visible);
        }

        [Fact]
        public void BackgroundStartLoadsHiddenUntilOpened()
        {
            // The Run value ends with the quoted program path followed by --background; it is
            // switched off again so later tests start clean.
            Shell.StartsWithWindows = true;
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("\" --background", (string)run.GetValue("Sydelio"));
            Shell.StartsWithWindows = false;

            // A background form still loads its page, so its title is set, but it stays hidden
            // until "focus" comes from outside.
            var f = New(background: true);
            f.Show();
            Stage.Until(() => f.Text == "Sydelio · Scan");
            Assert.False(f.Visible);
            f.FromOutside("focus");
            Assert.True(f.Visible);
        }

        [Fact]
        public void WithoutTheRuntimeItOffersTheDownload()
        {
            // This variable makes the control report the runtime as absent; finally clears it so
            // later tests get the browser back.
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_ABSENT", "1");
            try
            {
                var f = New();
                f.Show();
                Stage.Until(() => f.Controls.OfType<Panel>().Any());
                Assert.Equal("Get WebView2", f.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single().Text);
                Assert.Empty(f.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>());
            }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_ABSENT", null); }
        }

        /// <summary>
        /// Exposes the protected mouse handlers, so a press at x can be driven without showing a
        /// window.
        /// </summary>
        class Bar2 : TitleBar
        {
            public void Press(int x)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, 20, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, 20, 0));
            }
        }

        [Fact]
        public void BarFindsItsPartsAndClicksOnlyLiveOnes()
        {
            var bar = new Bar2 { Width = 600 };
            // At a width of 600, these x positions fall in Menu, Back, Forward, the drag strip,
            // Min, Max and Close, in that order.
            Assert.Equal(new[] { TitleBar.Part.Menu, TitleBar.Part.Back, TitleBar.Part.Forward, TitleBar.Part.Drag,
                                 TitleBar.Part.Min, TitleBar.Part.Max, TitleBar.Part.Close },
                new[] { 10, 60, 110, 300, 470, 520, 580 }.Select(x => bar.At(new Point(x, 20))).ToArray());
            var got = new List<TitleBar.Part>();
            bar.Clicked += got.Add;
            bar.Press(60);          // nowhere to go back to
            bar.Press(300);         // the strip drags, it doesn't click
            bar.CanBack = true;
            bar.Press(60);
            bar.Press(580);
            // Only Back, once CanBack is set, and Close reach Clicked.
            Assert.Equal(new[] { TitleBar.Part.Back, TitleBar.Part.Close }, got.ToArray());
        }
    }
}
