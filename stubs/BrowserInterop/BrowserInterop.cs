// Stand-in for Internet Explorer's interop assemblies SHDocVw and mshtml, which no registry serves
// and which need Internet Explorer itself. It holds only the members that the Browser Helper
// Object Filter uses; the program that hosts the Filter implements them.

namespace SHDocVw {
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

    public interface WebBrowser {
        object Document { get; }
        event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
    }
}

namespace mshtml {
    public interface IHTMLWindow2 {
        int setInterval(object expression, int msec, ref object language);
    }

    public interface IHTMLDocument2 {
        IHTMLWindow2 parentWindow { get; }
    }

    public interface IHTMLEventObj {
        object returnValue { get; set; }
    }
}
