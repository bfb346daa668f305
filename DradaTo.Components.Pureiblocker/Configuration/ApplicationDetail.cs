using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using DradaTo.Components.Pureiblocker.Controls;

namespace DradaTo.Components.Pureiblocker.Configuration {
    public class ApplicationDetail {
        private string[] m_asSystemApplicaitons = new string[] {
            "RUNDLL32.EXE",
            "SVCHOST.EXE"
        };

        public ApplicationDetail() {
            m_sName = string.Empty;
            m_sDescription = string.Empty;
            m_sProcessName = string.Empty;
            m_bBanned = false;
        }

        /// <summary>
        /// Kills every running process that matches a banned entry, then restarts the watchdog if
        /// it is not running.
        /// </summary>
        public static void ProcessApplications(List<ApplicationDetail> listApplications) {
            Process[] aProcess;
            bool bShadowRunning = false;

            aProcess = Process.GetProcesses();
            foreach (Process oProcess in aProcess) {
                // The test is reversed: it matches any process whose name is a prefix of the
                // watchdog's name, including the full name. A match is never killed.
                if ("DradaTo.Applications.Shadow".StartsWith(oProcess.ProcessName)) {
                    bShadowRunning = true;
                } else {
                    // One failure, such as a Kill refused for a process of another user, skips
                    // only that process.
                    try {
                        foreach (ApplicationDetail oDetail in listApplications) {
                            // Stored process names must be upper-case, as DetectApplications
                            // produces them. The first entry with that name decides, banned or
                            // not.
                            if (oDetail.ProcessName == oProcess.ProcessName.ToUpper()) {
                                if (oDetail.IsBanned) {
                                    oProcess.Kill();
                                    formPopup.Message("Application Blocked", oDetail.Name);
                                }
                                break;
                            }
                        }
                    } catch { }
                }
            }

            // Not restarted during a Windows shutdown. The executable must sit beside this
            // application's own executable.
            if ((!Environment.HasShutdownStarted) && (!bShadowRunning)) {
                Process.Start(Application.StartupPath + "\\DradaTo.Applications.Shadow.exe");
            }
        }

        /// <summary>
        /// Collects .lnk files in this folder and every subfolder. A folder that cannot be read is
        /// skipped along with its subtree, without an error.
        /// </summary>
        private static void FindLinks(string sPath, List<string> listLinks) {
            try {
                string[] aFiles = Directory.GetFiles(sPath, "*.LNK");
                string[] aDirectories = Directory.GetDirectories(sPath);

                foreach (string sFile in aFiles) {
                    listLinks.Add(sFile);
                }

                foreach (string sDirectory in aDirectories) {
                    FindLinks(sDirectory, listLinks);
                }
            } catch { }
        }

        public static List<ApplicationDetail> DetectApplications() {
            List<string> listFiles = new List<string>();
            string sStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);

            FindLinks(sStartMenu, listFiles);
            // Removes the "\Application Data" segment so the second search starts at that folder's
            // parent.
            sStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Replace(@"\Application Data", "");
            FindLinks(sStartMenu, listFiles);

            List<ApplicationDetail> listApplications = new List<ApplicationDetail>();
            List<string> listApps = new List<string>();
            string sProcess, sLongPath;
            FileShortcut oShortcut;
            ApplicationDetail oDetail;

            foreach (string sFile in listFiles) {
                oShortcut = new FileShortcut(sFile);
                sLongPath = oShortcut.Path;
                sProcess = Path.GetFileNameWithoutExtension(sLongPath).ToUpper();

                // Keeps only shortcuts that point to an .exe, and skips Explorer and this
                // product's own programs. The first shortcut for each process name wins, so later
                // duplicates are ignored.
                if ((sProcess.Length > 0) && (sLongPath.ToUpper().EndsWith("EXE")) && (sProcess != "EXPLORER") && (! sProcess.StartsWith("DRADATO")) && (! listApps.Contains(sProcess))) {
                    listApps.Add(sProcess);
                    oDetail = new ApplicationDetail();
                    oDetail.Name = oShortcut.Name;
                    oDetail.Description = oShortcut.Description;
                    oDetail.ProcessName = sProcess;

                    listApplications.Add(oDetail);
                }
            }

            return listApplications;
        }

        #region Private Variables

        /// <summary> The Name of the Application we are examining </summary>
        private string m_sName;
        /// <summary> A User friendly description of the application </summary>
        private string m_sDescription;
        /// <summary> The common name of the program we need to kill </summary>
        private string m_sProcessName;
        /// <summary> A flag to indicate if this application is Parent controlled </summary>
        private bool m_bBanned;
        private static int m_iFirefox = -1;
        #endregion

        #region Properties
        public string Name {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public string Description {
            get { return m_sDescription; }
            set { m_sDescription = value; }
        }

        public string ProcessName {
            get { return m_sProcessName; }
            set { m_sProcessName = value; }
        }

        public bool IsBanned {
            get { return m_bBanned; }
            set { m_bBanned = value; }
        }
        #endregion
    }
}
