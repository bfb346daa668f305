using System;
using System.IO;
using System.Diagnostics;

namespace DradaTo.Components.Pureiblocker.Configuration.Browsers
{
    /// <summary>
    /// A browser that can be pointed at the local proxy. Detected must run first; Install and
    /// UnInstall turn the proxy on and off, and ClearCache drops pages the browser saved before.
    /// </summary>
    public abstract class BrowserBase
    {
        public abstract bool Detected();

        public abstract bool Install();

        public abstract bool UnInstall();

        public abstract void ClearCache();

        /// <summary>
        /// Deletes the files in this folder and every subfolder. A file or folder that cannot be
        /// read or deleted is skipped.
        /// </summary>
        protected void DeleteFiles(string sFolder)
        {
            try
            {
                foreach (string sFile in Directory.GetFiles(sFolder))
                {
                    try
                    {
                        File.Delete(sFile);
                    }
                    catch { }
                }
                foreach (string sDirectory in Directory.GetDirectories(sFolder))
                {
                    DeleteFiles(sDirectory);
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends every process of that name (without ".exe"). A process that refuses is left running.
        /// </summary>
        protected void KillProccess(string sName)
        {
            foreach (Process oProcess in Process.GetProcessesByName(sName))
            {
                try
                {
                    oProcess.Kill();
                    oProcess.WaitForExit(5000);
                }
                catch { }
            }
        }
    }
}
