/*
 * Points an installed Firefox at a local filtering proxy, undoes that, and clears Firefox profile
 * caches. Detected finds the install directory and keeps it in the static m_sPath, which
 * WriteConfig and DeleteConfig then use, so Detected has to run before Install or UnInstall.
 * Install and UnInstall first end running Firefox processes through the inherited KillProccess.
 * They then write a mozilla.cfg prefs file with every byte shifted, and make greprefs\all.js name
 * that file in general.config.filename. Every step swallows its own exceptions, so Install and
 * UnInstall return true whether or not the files were written.
 */
using Microsoft.Win32;
using System.IO;
using System;
using System.Text;

namespace DradaTo.Components.Pureiblocker.Configuration.Browsers
{
    public class Firefox : BrowserBase
    {
        /// <summary>
        /// Install directory without a trailing backslash, set by Detected. It is static, so all
        /// instances share it, and it stays empty until Detected has run.
        /// </summary>
        private static string m_sPath = string.Empty;

        public override void ClearCache()
        {
            // One try covers both passes. An exception such as a missing Profiles folder under
            // ApplicationData ends the method quietly, and the CommonApplicationData pass never
            // runs.
            try
            {
                string strDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                strDirectory += @"\Mozilla\Firefox\Profiles";
                string[] astrFolders = Directory.GetDirectories(strDirectory);
                string sFolder;
                // Each profile folder has both its Cache and Cache.Trash subfolders passed to the
                // inherited DeleteFiles.
                foreach (string strFolder in astrFolders)
                {
                    sFolder = strFolder + @"\Cache";
                    DeleteFiles(sFolder);
                    sFolder = strFolder + @"\Cache.Trash";
                    DeleteFiles(sFolder);
                }
                strDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                strDirectory += @"\Mozilla\Firefox\Profiles";
                astrFolders = Directory.GetDirectories(strDirectory);
                foreach (string strFolder in astrFolders)
                {
                    sFolder = strFolder + @"\Cache";
                    DeleteFiles(sFolder);
                    sFolder = strFolder + @"\Cache.Trash";
                    DeleteFiles(sFolder);
                }
            }
            catch { }
        }

        /// <summary>
        /// WriteConfig catches its own exceptions, so this always returns true; the locked variant
        /// is the only one this class writes.
        /// </summary>
        public override bool Install()
        {
            KillProccess("firefox");
            WriteConfig(true);
            return true;
        }

        /// <summary>
        /// Rewrites mozilla.cfg to set the proxy type back to 0 rather than removing the file, and
        /// keeps the general.config.filename line in all.js.
        /// </summary>
        public override bool UnInstall()
        {
            KillProccess("firefox");
            DeleteConfig();
            return true;
        }

        /// <summary>
        /// blnLocked picks lockPref over pref, so the proxy settings cannot be changed from within
        /// Firefox. It also adds the pipelining and keep-alive prefs that the unlocked form leaves
        /// out.
        /// </summary>
        protected void WriteConfig (bool blnLocked)
        {
            try {

                FileStream fsOut;

                byte[] byWrite;
                string sText;

                string sMCFG = m_sPath + @"\mozilla.cfg";

                // The generated text is JavaScript: all pref calls sit in one try block whose
                // catch calls displayError.
                sText = "//BEGIN CE prefs\r\n";
                sText += "try {\r\n";
                if (blnLocked) {
                    sText += "lockPref(\"network.proxy.http\", \"127.0.0.1\");\r\n";
                    sText += "lockPref(\"network.proxy.http_port\", " + ConfigManager.ProxyPort.ToString() + ");\r\n";
                    sText += "lockPref(\"network.proxy.ssl\", \"127.0.0.1\");\r\n";
                    sText += "lockPref(\"network.proxy.ssl_port\", " + ConfigManager.ProxyPort.ToString() + ");\r\n";
                    sText += "lockPref(\"network.proxy.type\", 1);\r\n";
                    sText += "lockPref(\"network.http.proxy.version\", \"1.0\");\r\n";
                    sText += "lockPref(\"network.proxy.pipelining\", 0);\r\n";
                    sText += "lockPref(\"network.proxy.keep-alive\", 0);\r\n";
                }
                else {
                    sText += "pref(\"network.proxy.http\", \"127.0.0.1\");\r\n";
                    sText += "pref(\"network.proxy.http_port\", " + ConfigManager.ProxyPort.ToString() + ");\r\n";
                    sText += "pref(\"network.proxy.ssl\", \"127.0.0.1\");\r\n";
                    sText += "pref(\"network.proxy.ssl_port\", " + ConfigManager.ProxyPort.ToString() + ");\r\n";
                    sText += "pref(\"network.proxy.type\", 1);\r\n";
                    sText += "pref(\"network.http.proxy.version\", \"1.0\");\r\n";
                }
                sText += "} catch (e) {\r\n";
                sText += "displayError(\"lockedPref\", e);\r\n";
                sText += "}\r\n";

                ASCIIEncoding asen = new ASCIIEncoding();
                byWrite = asen.GetBytes(sText);

                // Each byte is raised by 13 before writing. ASCIIEncoding yields bytes of at most
                // 0x7F, so the sum stays below 0x8D and never wraps; for example, 0x2F becomes
                // 0x3C. DeleteConfig applies the same shift.
                for (int i = 0; i < byWrite.Length; i++) {
                    byWrite[i] += 13;
                }

                // The old file is deleted first because File.OpenWrite does not truncate, so a
                // shorter text written over a longer file would leave the old tail behind.
                if (File.Exists(sMCFG)) {
                    File.Delete(sMCFG);
                }
                fsOut = File.OpenWrite(sMCFG);

                fsOut.Write(byWrite, 0, byWrite.Length);
                fsOut.Close();
                byWrite = null;

                // all.js sits in greprefs under the install directory. If that folder is missing,
                // OpenWrite below throws and the outer catch ends the method, with mozilla.cfg
                // already rewritten.
                string sJS = m_sPath + @"\greprefs\all.js";

                try {
                    fsOut = File.OpenRead(sJS);
                    byWrite = new byte[fsOut.Length];
                    fsOut.Read(byWrite, 0, byWrite.Length);
                    fsOut.Close();
                    sText = asen.GetString(byWrite);
                    // Strips earlier copies of the general.config.filename line in three
                    // line-break layouts, so repeated runs do not stack up copies of it.
                    sText = sText.Replace("\r\npref(\"general.config.filename\", \"mozilla.cfg\");\r\n", "");
                    sText = sText.Replace("pref(\"\r\ngeneral.config.filename\", \"mozilla.cfg\");", "");
                    sText = sText.Replace("pref(\"general.config.filename\", \"mozilla.cfg\");\r\n", "");
                } catch {
                    // If all.js cannot be read, for example because it does not exist, the
                    // rewritten file holds only the line added below.
                    sText = "";
                }

                // The line is appended at the end, after a CRLF, and names mozilla.cfg as the
                // config file for Firefox to load.
                sText += "\r\npref(\"general.config.filename\", \"mozilla.cfg\");\r\n";

                byWrite = asen.GetBytes(sText);
                if (File.Exists(sJS)) {
                    File.Delete(sJS);
                }
                fsOut = File.OpenWrite(sJS);

                fsOut.Write(byWrite, 0, byWrite.Length);
                fsOut.Close();
                byWrite = null;
            } catch {}
        }

        /// <summary>
        /// Runs the same two-file sequence as WriteConfig, but mozilla.cfg gets only an unlocked
        /// network.proxy.type of 0.
        /// </summary>
        protected void DeleteConfig () {
            try {

                FileStream fsOut;

                byte[] byWrite;
                string sText;

                string sMCFG = m_sPath + @"\mozilla.cfg";

                sText = "//BEGIN CE prefs\r\n";
                sText += "try {\r\n";
                sText += "pref(\"network.proxy.type\", 0);\r\n";
                sText += "} catch (e) {\r\n";
                sText += "displayError(\"lockedPref\", e);\r\n";
                sText += "}\r\n";

                ASCIIEncoding asen = new ASCIIEncoding();
                byWrite = asen.GetBytes(sText);

                for (int i = 0; i < byWrite.Length; i++) {
                    byWrite[i] += 13;
                }

                if (File.Exists(sMCFG)) {
                    File.Delete(sMCFG);
                }
                fsOut = File.OpenWrite(sMCFG);

                fsOut.Write(byWrite, 0, byWrite.Length);
                fsOut.Close();
                byWrite = null;

                string sJS = m_sPath + @"\greprefs\all.js";

                // Reading all.js has no inner try here. If it cannot be read, the outer catch ends
                // the method and all.js keeps its old content.
                fsOut = File.OpenRead(sJS);
                byWrite = new byte[fsOut.Length];
                fsOut.Read(byWrite, 0, byWrite.Length);
                fsOut.Close();
                sText = asen.GetString(byWrite);
                sText = sText.Replace("\r\npref(\"general.config.filename\", \"mozilla.cfg\");\r\n", "");
                sText = sText.Replace("pref(\"\r\ngeneral.config.filename\", \"mozilla.cfg\");", "");
                sText = sText.Replace("pref(\"general.config.filename\", \"mozilla.cfg\");\r\n", "");

                sText += "\r\npref(\"general.config.filename\", \"mozilla.cfg\");\r\n";

                byWrite = asen.GetBytes(sText);
                if (File.Exists(sJS)) {
                    File.Delete(sJS);
                }
                fsOut = File.OpenWrite(sJS);

                fsOut.Write(byWrite, 0, byWrite.Length);
                fsOut.Close();
                byWrite = null;
            } catch {}
        }

        /// <summary>
        /// Looks first in the registry and then in a fixed list of folders, setting m_sPath as it
        /// goes. It returns true at the first hit.
        /// </summary>
        public override bool Detected()
        {
            try
            {
                // If HKLM\SOFTWARE\Mozilla is absent, rkMozilla is null, and the resulting
                // exception sends control to the folder probes below.
                RegistryKey rkMozilla = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mozilla");
                string[] subKeyNames = rkMozilla.GetSubKeyNames();
                foreach (string sSubKey in subKeyNames)
                {
                    // The first subkey whose name contains FIREFOX in any case, and which has a
                    // readable bin\PathToExe value, wins. A subkey that fails is skipped through
                    // the inner catch.
                    if (sSubKey.ToUpper().IndexOf("FIREFOX") >= 0)
                    {
                        try
                        {
                            RegistryKey ssubKey = rkMozilla.OpenSubKey(sSubKey + "\\" + "bin");
                            // The path is uppercased so the Replace matches the executable name in
                            // any case; C:\Program Files\Mozilla Firefox\firefox.exe becomes
                            // C:\PROGRAM FILES\MOZILLA FIREFOX.
                            m_sPath = ssubKey.GetValue("PathToExe").ToString().ToUpper();
                            m_sPath = m_sPath.Replace(@"\FIREFOX.EXE", "");
                            ssubKey.Close();
                            return true;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                // Probes run in a fixed order. When no probe finds Firefox.exe, m_sPath keeps the
                // last candidate, D:\Mozilla, and the method returns false.
                m_sPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                m_sPath += @"\Mozilla\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                m_sPath += @"\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"C:\Program Files\Mozilla\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"D:\Program Files\Mozilla\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"C:\Mozilla\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"C:\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"C:\Mozilla";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"D:\Mozilla\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"D:\Firefox";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
                m_sPath = @"D:\Mozilla";
                if (File.Exists(m_sPath + @"\Firefox.exe"))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }
    }
}
