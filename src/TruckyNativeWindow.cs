using System;
using System.Drawing;
using System.Windows.Forms;

namespace TruckyLauncher
{
    /// <summary>
    /// The launcher's own dashboard window: the local URL in a WebBrowser control that fills it.
    /// </summary>
    internal sealed class TruckyNativeWindow : Form
    {
        public TruckyNativeWindow(string url, string appDir)
        {
            // appDir is the install folder; the window needs no file from it, everything it
            // shows comes from the local service.
            Text = "Trucky";
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen;
            WebBrowser browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            browser.ScriptErrorsSuppressed = true;
            Controls.Add(browser);
            browser.Navigate(new Uri(url));
        }
    }
}
