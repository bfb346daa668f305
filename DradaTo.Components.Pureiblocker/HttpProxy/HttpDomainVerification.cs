/*
 * Verification starts with BeginVerify, which stores the domain, entry point and callback on the
 * instance and queues VerificationWorker on the thread pool; the worker runs Verify and hands its
 * status to the callback. Verify first applies local rules in a fixed order: pass domains,
 * registration, the access switch, the schedule, the online time limit, the custom banned and
 * allowed lists, the result cache, the quick list and pass TLDs. It calls PIBService only when
 * none of these decides. Service answers of 2, -2 and -3, after any user override, go into a
 * static cache. GetBlockResponse turns a refusing status into a page and a popup.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DradaTo.Components.Pureiblocker.Services;
using DradaTo.Components.Pureiblocker.Configuration;
namespace DradaTo.Components.Pureiblocker.HttpProxy {
    /// <summary>
    /// Decides per domain whether the proxy lets a request through. A positive status (2) allows
    /// it, and negative statuses select a block page in GetBlockResponse. One instance runs one
    /// verification at a time. Shared lists and counters are static, so they are common to every
    /// instance; the lists are safe for several threads, and the counters change under a lock.
    /// </summary>
    public class HttpDomainVerification {

        /// <summary>
        /// Receives the final status of one verification, on the thread-pool thread that ran it.
        /// </summary>
        public delegate void HttpDomainVerificationDelgate(int iStatus);

        /// <summary>
        /// Access statuses lie far below the service codes (-3 to 2), so GetBlockResponse tells
        /// them apart in one switch.
        /// </summary>
        private const int m_ciSTATUS_INTERNET_ACCESS_OFF = -1000;
        private const int m_ciSTATUS_INTERNET_ACCESS_SCHEDULE = -1001;
        private const int m_ciSTATUS_INTERNET_ACCESS_TIMELIMIT = -1002;
        private const int m_ciSTATUS_INTERNET_ACCESS_UNREGISTERED = -1003;
        private const int m_ciSTATUS_TIMED_OUT = -1000;

        /// <summary>
        /// Hosts let through by exact, case-sensitive comparison, before registration or any other
        /// rule is checked.
        /// </summary>
        private static string[] m_asPassDomains;
        private static string[] m_asPassTLDs;
        private static int m_iVerificationTimeOut;
        private static int m_iVerificationPendingInterval;
        /// <summary>
        /// Domains that some instance is currently asking the service about. Another instance with
        /// the same domain polls until the domain leaves this list.
        /// </summary>
        private static ArrayList m_listDomainPending;
        private static List<string> m_listQuick;
        /// <summary>
        /// Final statuses by domain. Nothing in this class removes entries, so a result lasts as
        /// long as the process.
        /// </summary>
        private static ConcurrentDictionary<string, int> m_listDomainCache;
        private static PIBService m_serviceVerifier;
        private static bool m_bInternetAccess;

        private string m_sDomain;
        private string m_sEntryPoint;
        private bool m_bVerificationInProgress;

        private static TimeSpan m_timeOnline;
        private static DateTime m_dtBrowsingLast;
        private static bool m_bBrowsing;
        private static bool m_bLimitHit;
        /// <summary>
        /// Guards m_timeOnline, m_dtBrowsingLast, m_bBrowsing and m_bLimitHit, which Verify updates
        /// from any thread.
        /// </summary>
        private static object m_oTimeLock = new object();

        private HttpDomainVerificationDelgate m_delegateCallBack;

        public static TimeSpan TimeOnline {
            get {
                return m_timeOnline;
            }
        }

        public static bool InternetAccess {
            get {
                return m_bInternetAccess;
            }
            set {
                m_bInternetAccess = value;
            }
        }

        static HttpDomainVerification() {

            m_asPassDomains = new string[] { "verify.filterhost.example", "www.filterhost.example", "www.vendorhome.example", "secure.filterhost.example", "forums.filterhost.example", "livechat.filterhost.example" };
            // These are matched with EndsWith on the whole host, so each matches the host's last
            // labels, as ".ac.uk" matches "www.example.ac.uk".
            m_asPassTLDs = new string[] { ".ac", ".edu", ".aero", ".arpa", ".coop", ".gov", ".int", ".mil", ".museum", ".travel", ".ac.uk", ".edu.uk", ".aero.uk", ".arpa.uk", ".coop.uk", ".edu.uk", ".gov.uk", ".int.uk", ".mil.uk", ".museum.uk", ".travel.uk", ".police.uk", ".mod.uk", ".nhs.uk" };

            // Waiting on another verification of the same domain polls every 50 ms for up to 60000
            // ms, which is at most 1200 sleeps.
            m_iVerificationTimeOut = 60000;
            m_iVerificationPendingInterval = 50;
            m_listDomainPending = ArrayList.Synchronized(new ArrayList());
            m_listQuick = new List<string>();
            m_listDomainCache = new ConcurrentDictionary<string, int>();
            m_serviceVerifier = new PIBService();
            m_bInternetAccess = true;

            m_timeOnline = new TimeSpan(0, 0, 0);
            m_bBrowsing = false;
            m_bLimitHit = false;

            // A WebProxy with no address makes the service calls go directly rather than through
            // the default proxy.
            m_serviceVerifier.Proxy = new System.Net.WebProxy();

            System.Xml.XmlDocument xmlQuickList = new System.Xml.XmlDocument();
            // Each QUICKLIST/SITE value attribute becomes one entry. Entries are compared whole,
            // both to the domain and to the wildcard form built in Verify.
            xmlQuickList.LoadXml(HttpProxyResources.PIBQuickList);
            System.Xml.XmlNodeList xmlNodeList = xmlQuickList.SelectNodes("QUICKLIST/SITE");
            foreach (System.Xml.XmlNode xmlNode in xmlNodeList) {
                m_listQuick.Add(xmlNode.Attributes["value"].Value);
            }
        }

        /// <summary>
        /// Reads the fields BeginVerify stored, so an instance must not get a second BeginVerify
        /// before its callback has fired.
        /// </summary>
        protected void VerificationWorker(Object oState) {
            int iResponse = Verify(m_sDomain, m_sEntryPoint);
            m_delegateCallBack(iResponse);
        }

        public HttpDomainVerification() {
            m_bVerificationInProgress = false;
        }

        public void BeginVerify(string sDomain, string sEntryPoint, HttpDomainVerificationDelgate delegateCallBack) {
            m_sDomain = sDomain;
            m_sEntryPoint = sEntryPoint;
            m_delegateCallBack = delegateCallBack;
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.VerificationWorker));
        }

        /// <summary>
        /// Returns 2 to allow. Any other value is a block status for GetBlockResponse, and -1 means
        /// an exception ended the check.
        /// </summary>
        protected int Verify(string sDomain, string sEntryPoint) {
            int iTimeOut;
            int iStatus;
            string sWildDomain;
            string[] sTokenList;
            int iInterested;

            try {

                foreach (string sPassDomain in m_asPassDomains) {
                    if (sDomain == sPassDomain) {
                        return 2;
                    }
                }
                // Registration is checked after the pass domains, so those stay reachable on an
                // unregistered copy.
                if (!ConfigManager.GlobalConfiguration.Registered) {
                    return m_ciSTATUS_INTERNET_ACCESS_UNREGISTERED;
                }
                if (!m_bInternetAccess) {
                    return m_ciSTATUS_INTERNET_ACCESS_OFF;
                }
                if (ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetScheduled) {
                    if (!ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetSchedule.CheckState(DateTime.Now)) {
                        return m_ciSTATUS_INTERNET_ACCESS_SCHEDULE;
                    }
                }
                // Online time grows by the gap between counted requests, with one cap. A request
                // 40 seconds after the last one adds 40 seconds, one 10 minutes after adds only
                // one minute, and the first request only starts the clock. Any request that
                // reaches this point counts, whether or not its domain is cached.
                lock (m_oTimeLock) {
                    if (!m_bBrowsing) {
                        m_bBrowsing = true;
                        m_dtBrowsingLast = DateTime.Now;
                    }
                    else {
                        if (m_dtBrowsingLast.AddMinutes(2.5) > DateTime.Now) {
                            m_timeOnline = m_timeOnline.Add(DateTime.Now - m_dtBrowsingLast);
                        }
                        else {
                            m_timeOnline = m_timeOnline.Add(new TimeSpan(0, 1, 0));
                        }
                        m_dtBrowsingLast = DateTime.Now;
                    }
                    // The limit is checked after this request's time has been added. Once the
                    // total is over it, every request returns the time-limit status while the
                    // total keeps growing.
                    if (ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetTimeLimited) {
                        if (m_timeOnline > ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetTimeLimit.ToTimeSpan()) {
                            if (!m_bLimitHit) {
                                m_bLimitHit = true;
                            }
                            return m_ciSTATUS_INTERNET_ACCESS_TIMELIMIT;
                        }
                        m_bLimitHit = false;
                    }
                }
                // The banned list is checked before protection level 0, so it applies even at that
                // level.
                if (ConfigManager.GlobalConfiguration.CurrentUser.Config.CustomBannedDomains.Contains(sDomain)) {
                    return -2;
                }
                if (ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetProtectionLevel == 0) {
                    return 2;
                }
                if (ConfigManager.GlobalConfiguration.CurrentUser.Config.CustomAllowedDomains.Contains(sDomain)) {
                    return 2;
                }

                // A cached result takes precedence over the quick list and the TLD rules below.
                if (m_listDomainCache.ContainsKey(sDomain)) {
                    iStatus = m_listDomainCache[sDomain];
                    return iStatus;
                }
                if (m_listQuick.Contains(sDomain)) {
                    return 2;
                }
                // The wildcard keeps the last two labels under .com, .net, .biz, .org or .tv, and
                // the last three otherwise. So mail.example.com gives *.example.com,
                // news.example.co.uk gives *.example.co.uk, and localhost gives *.localhost.
                sWildDomain = "*";
                sTokenList = sDomain.Split('.');
                if (sDomain.EndsWith(".com") || sDomain.EndsWith(".net") || sDomain.EndsWith(".biz") || sDomain.EndsWith(".org") || sDomain.EndsWith(".tv")) {
                    iInterested = 2;
                }
                else {
                    iInterested = 3;
                }
                for (int i = Math.Max(0, sTokenList.Length - iInterested); i < sTokenList.Length; i++) {
                    sWildDomain += "." + sTokenList[i];
                }
                if (m_listQuick.Contains(sWildDomain)) {
                    return 2;
                }

                foreach (string sPassTLD in m_asPassTLDs) {
                    if (sDomain.EndsWith(sPassTLD)) {
                        return 2;
                    }
                }

                // A second Verify on the same instance while one is running throws, and the outer
                // catch turns that into -1.
                lock (this) {
                    if (m_bVerificationInProgress) {
                        throw new System.Exception("A domain verification is already in progress.");
                    }
                    m_bVerificationInProgress = true;
                }

                iTimeOut = 0;
                // Waits while another verification of this domain is with the service. It uses
                // m_sDomain, which holds the same domain when Verify runs from VerificationWorker.
                while (m_listDomainPending.Contains(m_sDomain) && iTimeOut < m_iVerificationTimeOut) {
                    System.Threading.Thread.Sleep(m_iVerificationPendingInterval);
                    iTimeOut += m_iVerificationPendingInterval;
                }
                // The flag is cleared by hand here and at the cache hit below, because the finally
                // further down does not cover these exits.
                if (iTimeOut >= m_iVerificationTimeOut) {
                    m_bVerificationInProgress = false;
                    return m_ciSTATUS_TIMED_OUT;
                }

                // Checked again because a verification that just finished may have cached this
                // domain.
                if (m_listDomainCache.ContainsKey(sDomain)) {
                    m_bVerificationInProgress = false;
                    iStatus = m_listDomainCache[sDomain];
                    return iStatus;
                }

                // The domain is taken off the pending list, and the instance freed, on every path
                // out, a throw from the service or the dialog included.
                m_listDomainPending.Add(m_sDomain);
                try {
                    // Going by GetBlockResponse, -2 means banned and -3 ambiguous. Other codes are
                    // returned unchanged and are not cached.
                    iStatus = m_serviceVerifier.VerifyHost(sDomain, sEntryPoint);
                    if (iStatus == -2) {
                        // At protection levels 2 and 3, a banned site can be overridden. Yes
                        // allows this request and, with Always ticked, puts the domain on the
                        // allowed list; No with Always puts it on the banned list.
                        if (ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetProtectionLevel == 2 || ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetProtectionLevel == 3) {
                            formOverride frmOverride = new formOverride();
                            frmOverride.Domain = m_sDomain;
                            if (frmOverride.ShowDialog() == System.Windows.Forms.DialogResult.Yes) {
                                iStatus = 2;
                                if (frmOverride.Always) {
                                    ConfigManager.GlobalConfiguration.CurrentUser.Config.CustomAllowedDomains.Add(m_sDomain);
                                }
                            }
                            else if (frmOverride.Always) {
                                ConfigManager.GlobalConfiguration.CurrentUser.Config.CustomBannedDomains.Add(m_sDomain);
                            }
                        }
                    }
                    if (iStatus == -3) {
                        // Ambiguous sites get the same dialog at levels 3 and 4.
                        if (ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetProtectionLevel > 2 && ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetProtectionLevel < 5) {
                            formOverride frmOverride = new formOverride();
                            frmOverride.Domain = m_sDomain;
                            if (frmOverride.ShowDialog() == System.Windows.Forms.DialogResult.Yes) {
                                iStatus = 2;
                                if (frmOverride.Always) {
                                    ConfigManager.GlobalConfiguration.CurrentUser.Config.CustomAllowedDomains.Add(m_sDomain);
                                }
                            }
                            else {
                                if (frmOverride.Always) {
                                    ConfigManager.GlobalConfiguration.CurrentUser.Config.CustomBannedDomains.Add(m_sDomain);
                                }
                            }
                        }
                    }
                    // An overridden status of 2 is cached too, so the dialog does not appear again
                    // for that domain. A refusal without Always caches the service's block status.
                    if (iStatus == 2 || iStatus == -2 || iStatus == -3) {
                        m_listDomainCache[sDomain] = iStatus;
                    }
                    return iStatus;
                }
                finally {
                    m_listDomainPending.Remove(m_sDomain);
                    m_bVerificationInProgress = false;
                }
            }
            catch {}
            return -1;
        }

        /// <summary>
        /// Picks a page and a popup title from the status and returns the page as ASCII bytes.
        /// Statuses 0 and 1 share the pending page, and unknown codes get the same result as -1.
        /// </summary>
        public static byte[] GetBlockResponse(int iStatus, string sDomain) {

            string sResponse;
            string sTitle;

            switch (iStatus) {

                case -3:
                    sTitle = "Ambiguous Site Blocked";
                    sResponse = Properties.Resources.PIBInternetAmbiguious;
                    break;
                case -2:
                    sTitle = "Banned Site Blocked";
                    sResponse = Properties.Resources.PIBInternetBanned;
                    break;
                case -1:
                    sTitle = "Unknown Site Blocked";
                    sResponse = Properties.Resources.PIBInternetUnknown;
                    break;
                case 0:
                    sTitle = "Pending Site Blocked";
                    sResponse = Properties.Resources.PIBInternetPending;
                    break;
                case 1:
                    sTitle = "Pending Site Blocked";
                    sResponse = Properties.Resources.PIBInternetPending;
                    break;
                case m_ciSTATUS_INTERNET_ACCESS_OFF:
                    sTitle = "Internet Access Denied";
                    sResponse = Properties.Resources.PIBInternetAccess;
                    break;
                case m_ciSTATUS_INTERNET_ACCESS_SCHEDULE:
                    sTitle = "Internet Access Denied";
                    sResponse = Properties.Resources.PIBInternetSchedule;
                    break;
                case m_ciSTATUS_INTERNET_ACCESS_TIMELIMIT:
                    sTitle = "Internet Access Denied";
                    sResponse = Properties.Resources.PIBInternetLimit;
                    break;
                case m_ciSTATUS_INTERNET_ACCESS_UNREGISTERED:
                    sTitle = "You copy of Pureiblocker is not registered.";
                    sResponse = Properties.Resources.PIBInternetAccess;
                    break;
                default:
                    sTitle = "Unknown Site Blocked";
                    sResponse = Properties.Resources.PIBInternetUnknown;
                    break;
            }

            // Level 1 turns the title into a warning, level 0 shows no popup, and other levels
            // show the blocked title. The page is returned in every case.
            switch (ConfigManager.GlobalConfiguration.CurrentUser.Config.InternetProtectionLevel) {

                case 1:
                    sTitle = sTitle.Replace("Blocked", "Warning");
                    formPopup.Message(sTitle, sDomain);
                    break;
                case 0:
                    break;
                default:
                    formPopup.Message(sTitle, sDomain);
                    break;
            }

            return System.Text.Encoding.ASCII.GetBytes(sResponse);
        }
    }
}
