namespace DradaTo.Components.Pureiblocker.HttpProxy {
    /// <summary>
    /// Sites allowed without asking the rating service: exact hosts, and "*." plus the last labels
    /// of a host (two for .com/.net/.biz/.org/.tv, three otherwise).
    /// </summary>
    internal static class HttpProxyResources {
        internal const string PIBQuickList =
            "<QUICKLIST>" +
            "<SITE value=\"www.bbc.co.uk\"/>" +
            "<SITE value=\"news.bbc.co.uk\"/>" +
            "<SITE value=\"www.nhs.uk\"/>" +
            "<SITE value=\"www.wikipedia.org\"/>" +
            "<SITE value=\"*.wikipedia.org\"/>" +
            "</QUICKLIST>";
    }
}
