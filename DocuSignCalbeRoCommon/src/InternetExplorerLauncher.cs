using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

namespace DocuSign.CalbeRo.Common
{
    /// <summary>
    /// Opens pages in Internet Explorer, one browser process per URL.
    /// </summary>
    public class InternetExplorerLauncher
    {
        [DllImport("user32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern bool SetForegroundWindow(IntPtr window);

        private static Dictionary<string, Process> browsers = new Dictionary<string, Process>();

        /// <summary>
        /// Brings the browser started earlier for this URL to the front while it still runs;
        /// otherwise starts a new one.
        /// </summary>
        public static void OpenIE_OrBringToFront(string url)
        {
            lock (browsers)
            {
                Process browser;
                if (browsers.TryGetValue(url, out browser) && browser != null && !browser.HasExited)
                {
                    SetForegroundWindow(browser.MainWindowHandle);
                    return;
                }
                browsers[url] = Process.Start("iexplore.exe", url);
            }
        }
    }
}
