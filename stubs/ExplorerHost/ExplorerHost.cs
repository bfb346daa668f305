// Does Internet Explorer's part for the Browser Helper Object, and no more, since Internet
// Explorer does not run here: it makes a browser, hands it to a Filter through SetSite, completes
// a page and prints each script that the Filter scheduled with setInterval.
// Usage: ExplorerHost.exe [URL]
using System;
using System.Collections.Generic;
using DradaTo.Components.Pureiblocker.BrowserHelper;

namespace StandIns {
    public class ExplorerHost : SHDocVw.WebBrowser, mshtml.IHTMLDocument2, mshtml.IHTMLWindow2 {
        public List<string> Intervals = new List<string>();

        public event SHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public object Document {
            get { return this; }
        }

        public mshtml.IHTMLWindow2 parentWindow {
            get { return this; }
        }

        public int setInterval(object expression, int msec, ref object language) {
            Intervals.Add(msec + " ms, " + language + ": " + expression);
            return Intervals.Count;
        }

        /// <summary> Completes a page of this browser (frame null) or of one of its frames. </summary>
        public void CompletePage(object frame, string sUrl) {
            object url = sUrl;
            if (DocumentComplete != null) {
                DocumentComplete(frame == null ? this : frame, ref url);
            }
        }

        public static void Main(string[] args) {
            ExplorerHost browser = new ExplorerHost();
            Filter filter = new Filter();
            filter.SetSite(browser);
            browser.CompletePage(null, args.Length > 0 ? args[0] : "http://www.example.com/");
            filter.SetSite(null);
            Console.WriteLine(browser.Intervals.Count + " script(s) scheduled");
            foreach (string sInterval in browser.Intervals) {
                Console.WriteLine(sInterval);
            }
        }
    }
}
