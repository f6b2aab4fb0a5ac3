// Stand-in for the WebView2 package's WinForms control (Microsoft.Web.WebView2.WinForms.dll):
// it paints the current address and page title as plain text, and passes the page's side, read
// as lines from standard input or given to Page, to the main window's view.
// WEBVIEW2_STANDIN_ABSENT=1 plays a PC without the WebView2 runtime.
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static int reading;

        public WebView2()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            if (Interlocked.Exchange(ref reading, 1) == 0)
                new Thread(ReadInput) { IsBackground = true, Name = "webview2-stand-in" }.Start();
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public double ZoomFactor { get; set; } = 1d;
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_ABSENT") == "1")
            {
                var failed = new TaskCompletionSource<bool>();
                failed.SetException(new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews."));
                return failed.Task;
            }
            if (CoreWebView2 == null)
            {
                var core = new CoreWebView2();
                core.NavigationCompleted += (s, e) => Invalidate();
                core.DocumentTitleChanged += (s, e) => Invalidate();
                CoreWebView2 = core;
            }
            return Task.FromResult(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            if (CoreWebView2 == null) return;
            var ink = DefaultBackgroundColor.GetBrightness() < 0.5f ? Color.Gainsboro : Color.Black;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font,
                new Rectangle(16, 16, Width - 32, Height - 32), ink, TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Plays one thing the page does on the main window's view: "post &lt;json&gt;",
        /// "open &lt;url&gt;", "go &lt;url&gt;", "fullscreen on|off" or "ask notifications|clipboard".
        /// Gives the line written for it, such as "permission notifications Allow".
        /// </summary>
        public static string Page(string line)
        {
            var form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            var view = form?.Controls.OfType<WebView2>().FirstOrDefault();
            if (view?.CoreWebView2 == null) return CoreWebView2.Say("no page for: " + line);
            return view.InvokeRequired ? (string)view.Invoke((Func<string>)(() => view.CoreWebView2.Page(line)))
                                       : view.CoreWebView2.Page(line);
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                try { Page(line.Trim()); }
                catch (Exception e) { CoreWebView2.Say("error " + e.Message); }
            }
        }
    }
}
