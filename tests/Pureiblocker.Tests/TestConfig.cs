using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DradaTo.Components.Pureiblocker;
using DradaTo.Components.Pureiblocker.Configuration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pureiblocker.Tests {
    /// <summary> Configurations in folders of their own, and waits for what happens on other threads. </summary>
    static class TestConfig {
        /// <summary>
        /// The library's own window thread, which lives as long as the tests, so that every window
        /// of this process shares it. Mono's WinForms hands every BackgroundWorker report to the first
        /// thread that made a control, so that must be this one.
        /// </summary>
        public static readonly Control Ui = (Control)typeof(formPopup).GetProperty("WindowThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static string NewPath() {
            string sFolder = Path.Combine(Path.GetTempPath(), "pib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            return Path.Combine(sFolder, "DradaTo.Configuration.Pureiblocker.xml");
        }

        /// <summary> A new configuration, already registered, made the global one as the program does. </summary>
        public static ConfigManager Global() {
            ConfigManager config = ConfigManager.Load(NewPath());
            config.Registered = true;
            ConfigManager.GlobalConfiguration = config;
            return config;
        }

        public static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        public static bool WaitFor(Func<bool> condition, int iMilliseconds = 10000) {
            for (int i = 0; i < iMilliseconds / 50; i++) {
                if (condition()) {
                    return true;
                }
                Thread.Sleep(50);
            }
            return condition();
        }

        public static Form OpenForm(string sText) {
            Form found = null;
            WaitFor(delegate {
                foreach (Form form in Application.OpenForms) {
                    if (form.Text == sText) {
                        found = form;
                    }
                }
                return found != null;
            });
            return found;
        }
    }
}
