// Stand-in for the SHDocVw web browser ActiveX control: a hidden control whose Navigate really requests
// the page, then reports the completed navigation.
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace AxSHDocVw
{
    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);

    public class DWebBrowserEvents2_NavigateComplete2Event
    {
        public object URL;

        public DWebBrowserEvents2_NavigateComplete2Event(object url)
        {
            URL = url;
        }
    }

    public class AxWebBrowser : Control, ISupportInitialize
    {
        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;

        /// <summary>The control's saved state; the stand-in keeps none, so null is fine.</summary>
        public AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// Requests the URL off the UI thread, then raises NavigateComplete2 on the thread that called
        /// Navigate. As in a browser, a page that fails to load still completes the navigation.
        /// </summary>
        public void Navigate(string URL)
        {
            SynchronizationContext caller = SynchronizationContext.Current ?? new SynchronizationContext();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadString(URL);
                    }
                }
                catch (WebException e)
                {
                    Console.WriteLine("Navigation to {0} failed: {1}", URL, e.Message);
                }
                caller.Post(delegate
                {
                    DWebBrowserEvents2_NavigateComplete2EventHandler handler = NavigateComplete2;
                    if (handler != null)
                    {
                        handler(this, new DWebBrowserEvents2_NavigateComplete2Event(URL));
                    }
                }, null);
            });
        }
    }
}
