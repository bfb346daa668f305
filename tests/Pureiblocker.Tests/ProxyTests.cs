using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DradaTo.Components.Pureiblocker;
using DradaTo.Components.Pureiblocker.Configuration;
using DradaTo.Components.Pureiblocker.HttpProxy;
using DradaTo.Components.Pureiblocker.Services;
using StandIns;
using Xunit;

namespace Pureiblocker.Tests {
    public class ProxyTests : IDisposable {
        /// <summary>
        /// Every test reuses this port, so the previous test's Dispose must have stopped its
        /// service before the next constructor starts one.
        /// </summary>
        private const int m_ciRATING_PORT = 8790;

        private string m_sRatings;
        private RatingService m_service;
        private HttpListener m_site;
        private int m_iSitePort;

        public ProxyTests() {
            m_sRatings = Path.Combine(Path.GetDirectoryName(TestConfig.NewPath()), "ratings.txt");
            File.WriteAllText(m_sRatings, "localhost 2\nbanned.example.net -2\nother-banned.example.net -2\noverride.example.net -2\nambiguous.example.net -3\nrated.example.org 2\n");
            m_service = new RatingService(m_ciRATING_PORT, m_sRatings);
            m_service.Start();
            // The program's .exe.config points the rating-service setting at the stand-in; Mono reads
            // no such setting for a test's application domain, so the service is pointed here.
            PIBService verifier = (PIBService)typeof(HttpDomainVerification).GetField("m_serviceVerifier", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            verifier.Url = "http://127.0.0.1:" + m_ciRATING_PORT + "/PIBService.asmx";
        }

        public void Dispose() {
            m_service.Stop();
            // m_site stays null in tests that never call StartSite.
            if (m_site != null) {
                m_site.Close();
            }
        }

        /// <summary> A site on this machine that answers every request with its path. </summary>
        private void StartSite() {
            m_iSitePort = TestConfig.FreePort();
            m_site = new HttpListener();
            m_site.Prefixes.Add("http://localhost:" + m_iSitePort + "/");
            m_site.Start();
            // The loop runs on a pool thread until Close in Dispose makes GetContext throw, and
            // the empty catch ends it. The body is "page " plus the path without the query, so
            // /news?id=1 answers "page /news".
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    while (true) {
                        HttpListenerContext context = m_site.GetContext();
                        byte[] abPage = Encoding.ASCII.GetBytes("page " + context.Request.Url.AbsolutePath);
                        context.Response.ContentLength64 = abPage.Length;
                        context.Response.OutputStream.Write(abPage, 0, abPage.Length);
                        context.Response.Close();
                    }
                } catch { }
            });
        }

        /// <summary> Sends what a browser sends to the proxy; for CONNECT, then the tunnelled request. </summary>
        private static string Browse(int iProxyPort, string sRequest, string sTunnelled = null) {
            using (TcpClient client = new TcpClient("127.0.0.1", iProxyPort)) {
                // The 30-second receive timeout makes a read from a silent proxy fail instead of
                // hanging the test.
                client.ReceiveTimeout = 30000;
                NetworkStream stream = client.GetStream();
                byte[] abRequest = Encoding.ASCII.GetBytes(sRequest);
                stream.Write(abRequest, 0, abRequest.Length);
                StringBuilder sbAnswer = new StringBuilder();
                byte[] abBuffer = new byte[4096];
                int iRead;
                if (sTunnelled != null) {
                    // For CONNECT, only the proxy's reply head is read, up to the blank line,
                    // before the tunnelled request goes through the same socket; that head stays
                    // at the start of the returned text.
                    while (sbAnswer.ToString().IndexOf("\r\n\r\n") < 0 && (iRead = stream.Read(abBuffer, 0, abBuffer.Length)) > 0) {
                        sbAnswer.Append(Encoding.ASCII.GetString(abBuffer, 0, iRead));
                    }
                    abRequest = Encoding.ASCII.GetBytes(sTunnelled);
                    stream.Write(abRequest, 0, abRequest.Length);
                }
                // The rest is read until the proxy closes the connection, so an answer ends only
                // when the proxy closes it or the timeout fails the read.
                while ((iRead = stream.Read(abBuffer, 0, abBuffer.Length)) > 0) {
                    sbAnswer.Append(Encoding.ASCII.GetString(abBuffer, 0, iRead));
                }
                return sbAnswer.ToString();
            }
        }

        private static int Verify(string sDomain) {
            // int.MinValue marks a callback that never came, though the 30-second wait fails the
            // test first in that case.
            int iStatus = int.MinValue;
            ManualResetEvent eventDone = new ManualResetEvent(false);
            new HttpDomainVerification().BeginVerify(sDomain, "http://" + sDomain + "/", delegate(int iResult) {
                iStatus = iResult;
                eventDone.Set();
            });
            Assert.True(eventDone.WaitOne(30000));
            return iStatus;
        }

        private static void Click(PureButton button) {
            // The click is raised on the button's inner label, as a mouse click on the label would
            // be, so the button must pass its label's clicks on as its own Click.
            Label label = (Label)typeof(PureButton).GetField("m_labelMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(label, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ProxyRelaysAllowedPagesTunnelsHttpsAndAnswersTheRestWithBlockPages() {
            LocalConfig local = TestConfig.Global().CurrentUser.Config;
            // The service rates rated.example.org 2, so its block page shows that the user's own
            // ban wins.
            local.CustomBannedDomains.Add("rated.example.org");
            StartSite();
            int iProxyPort = TestConfig.FreePort();
            HttpProxyServer server = new HttpProxyServer(iProxyPort, IPAddress.Loopback);
            server.Start();
            try {
                string sSite = "localhost:" + m_iSitePort;
                // An absolute URL with a query and a keep-alive header must still give the site's
                // 200 answer; since the read returns, the proxy has closed the connection.
                string sAnswer = Browse(iProxyPort, "GET http://" + sSite + "/news?id=1 HTTP/1.1\r\nHost: " + sSite + "\r\nProxy-Connection: keep-alive\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200", sAnswer);
                Assert.EndsWith("\r\n\r\npage /news", sAnswer);

                // The proxy answers CONNECT with its own HTTP/1.0 200 line and then relays the
                // site's reply to the tunnelled request.
                sAnswer = Browse(iProxyPort, "CONNECT " + sSite + " HTTP/1.1\r\nHost: " + sSite + "\r\n\r\n", "GET /secure HTTP/1.0\r\nHost: " + sSite + "\r\n\r\n");
                Assert.StartsWith("HTTP/1.0 200 Connection established\r\n\r\nHTTP/1.1 200", sAnswer);
                Assert.EndsWith("page /secure", sAnswer);

                // banned.example.net is rated -2 and unlisted.example.org is pending. Each gets
                // its own block page, and the ban also opens a notice.
                sAnswer = Browse(iProxyPort, "GET http://banned.example.net/ HTTP/1.0\r\n\r\n");
                Assert.Contains("<h2>Banned Site Blocked</h2>", sAnswer);
                Assert.NotNull(TestConfig.OpenForm("Banned Site Blocked"));
                Assert.Contains("<h2>Banned Site Blocked</h2>", Browse(iProxyPort, "GET http://rated.example.org/ HTTP/1.0\r\n\r\n"));
                Assert.Contains("<h2>Pending Site Blocked</h2>", Browse(iProxyPort, "GET http://unlisted.example.org/ HTTP/1.0\r\n\r\n"));

                // When unregistered, even the local site is denied. The notice's title must wrap
                // to more than one line yet fit the label's height, measured on the form's own
                // thread.
                ConfigManager.GlobalConfiguration.Registered = false;
                Assert.Contains("<h2>Internet Access Denied</h2>", Browse(iProxyPort, "GET http://" + sSite + "/ HTTP/1.0\r\n\r\n"));
                // The longest title the library passes a notice is shown whole.
                Form notice = TestConfig.OpenForm("You copy of Pureiblocker is not registered.");
                Label title = (Label)typeof(formPopup).GetField("m_labelTitle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notice);
                Size sizeText = Size.Empty;
                notice.Invoke((MethodInvoker)delegate {
                    sizeText = TextRenderer.MeasureText(title.Text, title.Font, new Size(title.Width, 0), TextFormatFlags.WordBreak);
                });
                Assert.True(sizeText.Height <= title.Height && sizeText.Height > title.Font.Height);

                // Stopped and started again, the server serves and is then closed by Dispose.
                ConfigManager.GlobalConfiguration.Registered = true;
                server.Stop();
                Thread.Sleep(500);
                server.Start();
                Assert.EndsWith("page /again", Browse(iProxyPort, "GET http://" + sSite + "/again HTTP/1.0\r\nHost: " + sSite + "\r\n\r\n"));
                // After Dispose nothing listens on the port, so connecting is refused; the Stop in
                // finally then runs on a disposed server.
                server.Dispose();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", iProxyPort));
            } finally {
                server.Stop();
            }
        }

        [Fact]
        public void PassDomainsComeBeforeRegistrationThenTheAccessSwitchScheduleAndTimeLimit() {
            ConfigManager config = TestConfig.Global();
            config.Registered = false;
            // Unregistered, a pass domain is still allowed (2) while another host gets -1003; once
            // registered, the access switch off gives -1000.
            Assert.Equal(2, Verify("www.filterhost.example"));
            Assert.Equal(-1003, Verify("localhost"));

            config.Registered = true;
            HttpDomainVerification.InternetAccess = false;
            try {
                Assert.Equal(-1000, Verify("localhost"));
            } finally {
                HttpDomainVerification.InternetAccess = true;
            }

            LocalConfig local = config.CurrentUser.Config;
            local.InternetScheduled = true;
            // Turning off the schedule's current hour gives -1001.
            local.InternetSchedule.Hours[DateTime.Now.Hour].Active = false;
            Assert.Equal(-1001, Verify("localhost"));
            local.InternetScheduled = false;

            local.InternetTimeLimited = true;
            // With a zero limit, the first call's result is left unchecked and the second must be
            // -1002.
            local.InternetTimeLimit = new TimeSpanSegment(0, 0, 0);
            Verify("localhost");
            Assert.Equal(-1002, Verify("localhost"));
        }

        [Fact]
        public void CustomListsLevelZeroQuickListAndPassTldsAreSettledWithoutTheService() {
            // With the service stopped, every status in this test comes from the lists and the
            // level alone.
            m_service.Stop();
            LocalConfig local = TestConfig.Global().CurrentUser.Config;
            local.CustomBannedDomains.Add("own-ban.example.com");
            local.CustomAllowedDomains.Add("own-allow.example.com");
            Assert.Equal(2, Verify("own-allow.example.com"));
            // Quick-list sites and an .edu host are allowed. A name that merely contains
            // wikipedia.org but ends in another suffix is not matched, and with no service it is
            // unknown (-1).
            Assert.Equal(2, Verify("www.bbc.co.uk"));
            Assert.Equal(2, Verify("en.wikipedia.org"));
            Assert.Equal(2, Verify("www.school.edu"));
            Assert.Equal(-1, Verify("www.wikipedia.org.example"));

            // At level 0 the user's own ban still blocks, and a host the service never rated is
            // allowed.
            local.InternetProtectionLevel = 0;
            Assert.Equal(-2, Verify("own-ban.example.com"));
            Assert.Equal(2, Verify("never-rated.example.com"));
        }

        [Fact]
        public void ServiceDownGivesUnknownAndTheNextRequestForThatHostIsAnsweredAtOnce() {
            TestConfig.Global();
            // The first call fails against the stopped service; the second must also return -1
            // within five seconds, so that host is answered without waiting on the service again.
            m_service.Stop();
            Assert.Equal(-1, Verify("down.example.com"));
            DateTime dtStart = DateTime.Now;
            Assert.Equal(-1, Verify("down.example.com"));
            Assert.True(DateTime.Now - dtStart < TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void OverrideDialogAnsweredAllowAlwaysLetsTheSiteThroughAndKeepsIt() {
            LocalConfig local = TestConfig.Global().CurrentUser.Config;
            // At level 2 the -2 rating of override.example.net is not final. The verifying thread
            // opens an override dialog titled "Pureiblocker" and waits for its answer, while an
            // earlier notice is already open.
            local.InternetProtectionLevel = 2;
            formPopup.Message("Earlier Notice", "shown before the dialog");
            Form notice = TestConfig.OpenForm("Earlier Notice");
            int iStatus = int.MinValue;
            Thread thread = new Thread(delegate() { iStatus = Verify("override.example.net"); });
            thread.Start();
            formOverride dialog = (formOverride)TestConfig.OpenForm("Pureiblocker");
            bool bOneThread = false;
            Rectangle rectAllow = Rectangle.Empty, rectBlock = Rectangle.Empty;
            Control hit = null;
            // The notice's time runs out while the dialog waits for its answer.
            Thread.Sleep(5500);
            // All checks and the answer run on the dialog's thread. The notice needing no Invoke
            // there shows that both share it, and a point two pixels inside the Block button must
            // hit that button; Allow is then clicked with "always" ticked.
            dialog.Invoke((MethodInvoker)delegate {
                bOneThread = !notice.InvokeRequired;
                rectAllow = dialog.Controls["m_buttonAllow"].Bounds;
                rectBlock = dialog.Controls["m_buttonBlock"].Bounds;
                hit = dialog.GetChildAtPoint(new Point(rectBlock.Left + 2, rectBlock.Top + 2));
                ((CheckBox)dialog.Controls["m_checkAlways"]).Checked = true;
                Click((PureButton)dialog.Controls["m_buttonAllow"]);
            });
            Assert.True(thread.Join(30000));
            Assert.Equal(2, iStatus);
            // Allow with "always" returns 2 and adds the host to the user's allowed list.
            Assert.Contains("override.example.net", local.CustomAllowedDomains);
            // The notice and the dialog share one window thread; the buttons lie apart, inside the dialog.
            Assert.True(bOneThread);
            Assert.True(rectAllow.Right < rectBlock.Left && rectBlock.Right <= dialog.ClientSize.Width);
            Assert.Same(dialog.Controls["m_buttonBlock"], hit);
            Assert.True(TestConfig.WaitFor(() => notice.IsDisposed));

            // At level 4 a banned rating is final; an ambiguous one is offered and, blocked, stays blocked.
            local.InternetProtectionLevel = 4;
            Assert.Equal(-2, Verify("other-banned.example.net"));
            thread = new Thread(delegate() { iStatus = Verify("ambiguous.example.net"); });
            thread.Start();
            dialog = (formOverride)TestConfig.OpenForm("Pureiblocker");
            // Block, with "always" left as the new dialog has it, returns the service's -3 and
            // adds nothing to the banned list.
            dialog.Invoke((MethodInvoker)delegate { Click((PureButton)dialog.Controls["m_buttonBlock"]); });
            Assert.True(thread.Join(30000));
            Assert.Equal(-3, iStatus);
            Assert.DoesNotContain("ambiguous.example.net", local.CustomBannedDomains);
        }

        [Fact]
        public void PureButtonRaisesClickOnlyWhenEnabled() {
            // Clicks go through the inner label, so disabling the button must stop the label's
            // click from reaching the button's Click.
            PureButton button = new PureButton();
            int iClicks = 0;
            button.Click += delegate { iClicks++; };
            Click(button);
            Assert.Equal(1, iClicks);
            button.Enabled = false;
            Click(button);
            Assert.Equal(1, iClicks);
        }
    }
}
