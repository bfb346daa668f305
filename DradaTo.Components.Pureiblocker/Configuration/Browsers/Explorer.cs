using Microsoft.Win32;

namespace DradaTo.Components.Pureiblocker.Configuration.Browsers
{
    /// <summary>
    /// Points Internet Explorer at the local proxy through the current user's Internet Settings,
    /// which Explorer reads for every new connection.
    /// </summary>
    public class Explorer : BrowserBase
    {
        private const string m_csEXPLORER_KEY = @"SOFTWARE\Microsoft\Internet Explorer";
        private const string m_csSETTINGS_KEY = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string m_csFOLDERS_KEY = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

        public override bool Detected()
        {
            try
            {
                // The key is opened read-only just to test that it exists; a null key or any
                // exception counts as not detected.
                RegistryKey rkExplorer = Registry.LocalMachine.OpenSubKey(m_csEXPLORER_KEY);
                if (rkExplorer == null)
                {
                    return false;
                }
                rkExplorer.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool Install()
        {
            // CreateSubKey makes the key when it is missing, so this also works on a profile that
            // never had Internet Settings.
            RegistryKey rkSettings = Registry.CurrentUser.CreateSubKey(m_csSETTINGS_KEY);
            rkSettings.SetValue("ProxyServer", "127.0.0.1:" + ConfigManager.ProxyPort.ToString());
            rkSettings.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            rkSettings.Close();
            return true;
        }

        public override bool UnInstall()
        {
            RegistryKey rkSettings = Registry.CurrentUser.CreateSubKey(m_csSETTINGS_KEY);
            // Only the switch is cleared; ProxyServer keeps the old address until the next Install
            // overwrites it.
            rkSettings.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            rkSettings.Close();
            return true;
        }

        /// <summary>
        /// Empties the Temporary Internet Files folder, which the user's Shell Folders name "Cache".
        /// </summary>
        public override void ClearCache()
        {
            try
            {
                RegistryKey rkFolders = Registry.CurrentUser.OpenSubKey(m_csFOLDERS_KEY);
                string sCache = rkFolders.GetValue("Cache").ToString();
                rkFolders.Close();
                DeleteFiles(sCache);
            }
            catch { }
        }
    }
}
