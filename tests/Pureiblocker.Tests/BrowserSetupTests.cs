/*
 * Checks browser setup on a Mono host by making what Windows and Firefox would leave behind:
 * registry keys for Internet Explorer and Firefox, a Firefox program folder with greprefs/all.js,
 * and a cached page for each browser under a temporary home. InstallBrowsers must empty both
 * caches and point Internet Explorer's per-user proxy settings and a locked Firefox mozilla.cfg at
 * the local proxy port. UnInstallBrowsers must switch both of them off again. A second test checks
 * that Install and Uninstall add and remove the helper's registry keys and the startup entry.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DradaTo.Components.Pureiblocker.BrowserHelper;
using DradaTo.Components.Pureiblocker.Configuration;
using Microsoft.Win32;
using Xunit;

namespace Pureiblocker.Tests {
    public class BrowserSetupTests {
        /// <summary>
        /// The per-user key in which Internet Explorer keeps its proxy settings.
        /// </summary>
        private const string m_csSETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// The all.js line that makes Firefox load mozilla.cfg; the prepared all.js already holds
        /// it, so install must not add it a second time.
        /// </summary>
        private const string m_csCONFIG_LINE = "pref(\"general.config.filename\", \"mozilla.cfg\");";

        /// <summary>
        /// A single cached page whose deletion shows that the folder's cache was cleared.
        /// </summary>
        private static string CacheFile(string sFolder) {
            Directory.CreateDirectory(sFolder);
            string sFile = Path.Combine(sFolder, "page.html");
            File.WriteAllText(sFile, "cached");
            return sFile;
        }

        /// <summary>
        /// mozilla.cfg is stored with every byte shifted up by 13. Subtracting 13, which wraps as
        /// byte arithmetic does, gives back the ASCII text the asserts search; for example, a
        /// stored 0x75 reads as 'h' (0x68).
        /// </summary>
        private static string Unshift(string sFile) {
            byte[] abData = File.ReadAllBytes(sFile);
            for (int i = 0; i < abData.Length; i++) {
                abData[i] -= 13;
            }
            return Encoding.ASCII.GetString(abData);
        }

        [Fact]
        public void InstallPointsExplorerAndFirefoxAtTheProxyClearsTheirCachesAndUninstallTurnsThemOff() {
            string sHome = Path.GetDirectoryName(TestConfig.NewPath());
            // Firefox's folder, as Windows registers it; Detected upper-cases the path, which only an
            // upper-case folder survives on a case-sensitive file system.
            string sFirefox = "/PIBTEST" + Guid.NewGuid().ToString("N").ToUpper() + "/MOZILLA FIREFOX";
            try {
                // The keys are made as the installers would make them, and the path to firefox.exe
                // keeps a Windows backslash.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer").Close();
                Directory.CreateDirectory(sFirefox + "/greprefs");
                File.WriteAllText(sFirefox + "/firefox.exe", "");
                File.WriteAllText(sFirefox + "/greprefs/all.js", "pref(\"browser.startup.homepage\", \"about:blank\");\r\n" + m_csCONFIG_LINE + "\r\n");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mozilla\Mozilla Firefox 3.0\bin")) {
                    key.SetValue("PathToExe", sFirefox + @"\firefox.exe");
                }
                // The Cache shell folder sends Internet Explorer's cache into the temporary home,
                // and XDG_CONFIG_HOME does the same for Mono's application-data folder, where the
                // Firefox profile cache is made.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders")) {
                    key.SetValue("Cache", sHome + "/Temporary Internet Files");
                }
                string sExplorerCached = CacheFile(sHome + "/Temporary Internet Files/Content.IE5");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sHome);
                string sFirefoxCached = CacheFile(sHome + "/Mozilla/Firefox/Profiles/abc.default/Cache");

                ConfigManager.InstallBrowsers();
                // The Firefox cache is waited for, while the Explorer cache must already be gone
                // when InstallBrowsers returns.
                Assert.True(TestConfig.WaitFor(() => !File.Exists(sFirefoxCached)));
                Assert.False(File.Exists(sExplorerCached));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_csSETTINGS)) {
                    Assert.Equal(1, key.GetValue("ProxyEnable"));
                    Assert.Equal("127.0.0.1:" + ConfigManager.ProxyPort, key.GetValue("ProxyServer"));
                }
                string sConfig = Unshift(sFirefox + "/mozilla.cfg");
                Assert.Contains("lockPref(\"network.proxy.http\", \"127.0.0.1\");", sConfig);
                Assert.Contains("lockPref(\"network.proxy.ssl_port\", " + ConfigManager.ProxyPort + ");", sConfig);
                string sAllJs = File.ReadAllText(sFirefox + "/greprefs/all.js");
                Assert.StartsWith("pref(\"browser.startup.homepage\"", sAllJs);
                // The config line's first and last positions match, so install did not append
                // another copy to all.js, and the homepage line still leads the file.
                Assert.Equal(sAllJs.IndexOf(m_csCONFIG_LINE), sAllJs.LastIndexOf(m_csCONFIG_LINE));

                ConfigManager.UnInstallBrowsers();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_csSETTINGS)) {
                    Assert.Equal(0, key.GetValue("ProxyEnable"));
                }
                sConfig = Unshift(sFirefox + "/mozilla.cfg");
                Assert.Contains("pref(\"network.proxy.type\", 0);", sConfig);
                Assert.DoesNotContain("127.0.0.1", sConfig);
            } finally {
                // sFirefox's parent is the PIBTEST folder, so deleting it removes the whole test
                // tree.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Mozilla", false);
                Directory.Delete(Path.GetDirectoryName(sFirefox), true);
            }
        }

        [Fact]
        public void InstallRegistersTheHelperAndTheStartupEntryAndUninstallRemovesThem() {
            // The helper is registered under its class GUID in braces below BHOKEYNAME, and the
            // test expects that key in both the machine and the user hive.
            string sHelperKey = Filter.BHOKEYNAME + @"\" + typeof(Filter).GUID.ToString("B");
            // Windows has the Run key; Mono's registry has it once it is made.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Close();

            // Install and Uninstall each return true; the Run value named Pureiblocker must hold
            // the running executable's path and must be gone after uninstall.
            Assert.True(ConfigManager.Install());
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(sHelperKey));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(sHelperKey));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) {
                Assert.Equal(Application.ExecutablePath, key.GetValue("Pureiblocker"));
            }

            Assert.True(ConfigManager.Uninstall());
            Assert.Null(Registry.LocalMachine.OpenSubKey(sHelperKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(sHelperKey));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")) {
                Assert.Null(key.GetValue("Pureiblocker"));
            }
        }
    }
}
