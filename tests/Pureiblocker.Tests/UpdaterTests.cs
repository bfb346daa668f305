/*
 * Drives the updater window against a local UpdateHost that answers as the web proxy, checking its
 * walk through the update chain, the kill preaction, the download, the run command and the
 * messages it shows. Each test writes update.xml into a temporary host folder, starts the host on
 * a free port, opens the updater on the shared window thread, then waits for the form to dispose
 * itself. The host is stopped in a finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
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

        /// <summary> Shows the updater as its Main does, through the update host's stand-in as the proxy. </summary>
        private static formUpdater RunUpdater(int iProxyPort) {
            // Set process-wide, so requests for the example update address reach the host on this
            // loopback port.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + iProxyPort);
            formUpdater updater = null;
            // Built on TestConfig.Ui so the updater's BackgroundWorker reports arrive on the
            // thread that made the first control.
            TestConfig.Ui.Invoke((MethodInvoker)delegate {
                updater = new formUpdater();
                updater.Show();
            });
            return updater;
        }

        private static string ShownText(formUpdater updater) {
            // The label is found while the form still lives; its Text is read only after the form
            // has disposed itself.
            Label label = (Label)updater.Controls["m_groupDetails"].Controls["m_labelText"];
            // The updater shows its last word a moment, then closes itself: it has no close box.
            Assert.True(TestConfig.WaitFor(() => updater.IsDisposed));
            return label.Text;
        }

        [Fact]
        public void UpdaterWalksFromTheProgramsVersionKillsDownloadsRunsAndCloses() {
            // Two separate temporary folders: one is the host's root, the other the program's
            // folder.
            string sHost = Path.GetDirectoryName(TestConfig.NewPath());
            string sProgram = Path.GetDirectoryName(TestConfig.NewPath());
            Directory.CreateDirectory(sHost + "/files");
            File.WriteAllText(sHost + "/files/filter.dll", "version 1.0.0.1");
            File.WriteAllText(sHost + "/update.xml", string.Format(m_csUPDATE, "1.0.0.1", sProgram));
            // Copying the downloaded file to installed.dll shows the run command ran after the
            // download.
            File.WriteAllText(sProgram + "/install.sh", "#!/bin/sh\ncp '" + sProgram + "/filter.dll' '" + sProgram + "/installed.dll'\n");
            Process.Start("chmod", "+x \"" + sProgram + "/install.sh\"").WaitForExit();
            // Named to match the KILL preaction's value, and sleeping 60 seconds so it is still
            // running when the updater starts.
            File.Copy("/bin/sleep", sProgram + "/pibupdatevictim");
            Process victim = Process.Start(sProgram + "/pibupdatevictim", "60");
            int iPort = TestConfig.FreePort();
            UpdateHost host = new UpdateHost(iPort, sHost);
            host.Start();
            try {
                formUpdater updater = RunUpdater(iPort);
                // 30 seconds here, because the walk includes a kill, a download and a script.
                Assert.True(TestConfig.WaitFor(() => updater.IsDisposed, 30000));
                Assert.True(victim.HasExited);
                Assert.Equal("version 1.0.0.1", File.ReadAllText(sProgram + "/filter.dll"));
                Assert.Equal("version 1.0.0.1", File.ReadAllText(sProgram + "/installed.dll"));
            } finally {
                host.Stop();
                // Killed here only if the preaction left it running.
                if (!victim.HasExited) {
                    victim.Kill();
                }
            }
        }

        [Fact]
        public void UpdaterSaysNoUpdatesAtTheLatestVersionAndWhenTheHostCannotBeReachedAndTellsOfAFailedUpdate() {
            string sHost = Path.GetDirectoryName(TestConfig.NewPath());
            File.WriteAllText(sHost + "/update.xml", string.Format(m_csUPDATE, "1.0.0.0", sHost));
            int iPort = TestConfig.FreePort();
            UpdateHost host = new UpdateHost(iPort, sHost);
            host.Start();
            try {
                Assert.Equal("No updates are available at this time.", ShownText(RunUpdater(iPort)));
                // The update's file is missing on the host, so its download fails.
                File.WriteAllText(sHost + "/update.xml", string.Format(m_csUPDATE, "1.0.0.1", sHost));
                Assert.Equal("Update 1 could not be installed. Please try again later.", ShownText(RunUpdater(iPort)));
            } finally {
                host.Stop();
            }

            // With the host stopped, nothing listens on the port, yet the updater still reports no
            // updates.
            Assert.Equal("No updates are available at this time.", ShownText(RunUpdater(iPort)));
        }
    }
}
