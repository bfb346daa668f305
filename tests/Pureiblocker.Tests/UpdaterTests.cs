using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using StandIns;
using Updater;
using Xunit;

namespace Pureiblocker.Tests {
    public class UpdaterTests {
        private const string m_csUPDATE = "<UPDATES><APPLICATION name=\"Pureiblocker\" latestVersion=\"{0}\">"
            + "<UPDATE version=\"1.0.0.0\" nextVersion=\"1.0.0.1\"/>"
            + "<UPDATE version=\"1.0.0.1\" nextVersion=\"\"><PREACTION type=\"KILL\" value=\"pibupdatevictim\"/>"
            + "<FILE remoteName=\"http://updates.contentfilter.example/files/filter.dll\" localName=\"{1}/filter.dll\" runCommand=\"{1}/install.sh\"/>"
            + "</UPDATE></APPLICATION></UPDATES>";

        private static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary> Runs the updater as its Main does, through the update host's stand-in as the proxy. </summary>
        private static Thread RunUpdater(int iProxyPort) {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + iProxyPort);
            Thread thread = new Thread(delegate() { Application.Run(new formUpdater()); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        private static string ShownText() {
            Label label = null;
            Assert.True(TestConfig.WaitFor(delegate {
                foreach (Form form in Application.OpenForms) {
                    if (form is formUpdater) {
                        label = (Label)form.Controls["m_groupDetails"].Controls["m_labelText"];
                    }
                }
                return label != null && label.Text.StartsWith("No updates");
            }));
            // The user closes this notice; the updater allows it.
            Form updater = label.FindForm();
            updater.Invoke((MethodInvoker)delegate { updater.Close(); });
            Assert.True(updater.IsDisposed);
            return label.Text;
        }

        [Fact]
        public void UpdaterWalksFromTheProgramsVersionKillsDownloadsRunsAndCloses() {
            string sHost = Path.GetDirectoryName(TestConfig.NewPath());
            string sProgram = Path.GetDirectoryName(TestConfig.NewPath());
            Directory.CreateDirectory(sHost + "/files");
            File.WriteAllText(sHost + "/files/filter.dll", "version 1.0.0.1");
            File.WriteAllText(sHost + "/update.xml", string.Format(m_csUPDATE, "1.0.0.1", sProgram));
            File.WriteAllText(sProgram + "/install.sh", "#!/bin/sh\ncp '" + sProgram + "/filter.dll' '" + sProgram + "/installed.dll'\n");
            Process.Start("chmod", "+x \"" + sProgram + "/install.sh\"").WaitForExit();
            File.Copy("/bin/sleep", sProgram + "/pibupdatevictim");
            Process victim = Process.Start(sProgram + "/pibupdatevictim", "60");
            int iPort = FreePort();
            UpdateHost host = new UpdateHost(iPort, sHost);
            host.Start();
            try {
                Thread thread = RunUpdater(iPort);
                Assert.True(thread.Join(30000));
                Assert.True(victim.HasExited);
                Assert.Equal("version 1.0.0.1", File.ReadAllText(sProgram + "/filter.dll"));
                Assert.Equal("version 1.0.0.1", File.ReadAllText(sProgram + "/installed.dll"));
            } finally {
                host.Stop();
                if (!victim.HasExited) {
                    victim.Kill();
                }
            }
        }

        [Fact]
        public void UpdaterSaysNoUpdatesAtTheLatestVersionAndWhenTheHostCannotBeReached() {
            string sHost = Path.GetDirectoryName(TestConfig.NewPath());
            File.WriteAllText(sHost + "/update.xml", string.Format(m_csUPDATE, "1.0.0.0", sHost));
            int iPort = FreePort();
            UpdateHost host = new UpdateHost(iPort, sHost);
            host.Start();
            try {
                RunUpdater(iPort);
                Assert.Equal("No updates are available at this time.", ShownText());
            } finally {
                host.Stop();
            }

            RunUpdater(iPort);
            Assert.Equal("No updates are available at this time.", ShownText());
        }
    }
}
