using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using DradaTo.Components.Pureiblocker.Configuration;
using DradaTo.Components.Pureiblocker.HttpProxy;

[assembly: AssemblyVersion("1.0.0.0")]

namespace DradaTo.Applications.Pureiblocker {
    static class Program {
        /// <summary>
        /// Loads the configuration, points the browsers at the proxy, serves it on this machine
        /// and polices the applications until Windows ends the program. Takes /NOSPLASH, as the
        /// watchdog starts it; there is no other screen.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            ConfigManager.GlobalConfiguration = ConfigManager.Load();
            ConfigManager.GlobalConfiguration.CurrentUser.Config.UpdatePersonalInformation();
            // The Browser Helper Object, in Internet Explorer's process, reads the parsed details from the file.
            ConfigManager.GlobalConfiguration.Save();
            ConfigManager.Install();
            ConfigManager.InstallBrowsers();

            HttpProxyServer proxyServer = new HttpProxyServer(ConfigManager.ProxyPort, IPAddress.Loopback);
            proxyServer.Start();

            Timer timerApplications = new Timer();
            timerApplications.Interval = 1000;
            timerApplications.Tick += delegate(object sender, EventArgs e) {
                // A process that ends while the list is read throws; the next tick scans again.
                try {
                    ApplicationDetail.ProcessApplications(ConfigManager.GlobalConfiguration.CurrentUser.Config.Applications);
                } catch { }
            };
            timerApplications.Start();

            Application.Run();
        }
    }
}
