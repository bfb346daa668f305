using System;
using System.Threading;
using System.Windows.Forms;

namespace DradaTo.Applications.Shadow {
    static class Program {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main() {
            string strExePath =System.Windows.Forms.Application.StartupPath+ "\\DradaTo.Applications.Pureiblocker.exe";
            System.Diagnostics.Process[] AllProcess;
            bool Loop = true;
            bool ProcessFound;
            while (Loop && !System.Environment.HasShutdownStarted) {
                ProcessFound = false;
                AllProcess = System.Diagnostics.Process.GetProcesses();
                int CurrentSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                foreach (System.Diagnostics.Process Proc in AllProcess) {
                    // A process that ended since the list was taken throws when read; it is skipped.
                    try {
                        if ("DradaTo.Applications.Pureiblocker".StartsWith(Proc.ProcessName)) {
                            if (Proc.SessionId == CurrentSessionId) {
                                ProcessFound = true;
                                break;
                            }
                        }
                    } catch { }
                }
                if (!ProcessFound && !System.Environment.HasShutdownStarted) {
                    System.Diagnostics.Process.Start(strExePath, "/NOSPLASH");
                }
                Thread.Sleep(50);
            }
        }
    }
}
