/*
 * Holds the program's settings and per-user records, kept as an XML document that is XOR-scrambled
 * with a fixed key and stored under the common application data folder. Load reads and unscrambles
 * the file, falls back to a .BAK copy when the main file is missing or unreadable, adds local
 * accounts not yet listed, picks the entry for the signed-in account as CurrentUser and saves at
 * once. Save serializes, scrambles and rewrites the file while holding a named mutex. Callers keep
 * the active instance in GlobalConfiguration, which the session-unlock and time-change handlers
 * read and replace. Static helpers register the browser add-ons and the startup Run entry.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using System.Threading;
using System.Security.AccessControl;

using Microsoft.Win32;

namespace DradaTo.Components.Pureiblocker.Configuration
{
    public class ConfigManager : IDisposable
    {
        #region Private constants

        /// <summary>
        /// Name of the value that Install writes under the machine's Run key and Uninstall removes.
        /// </summary>
        const string m_csCONFIG_APPNAME = "Pureiblocker";
        const string m_csCONFIG_STARTUPKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Appended straight onto a folder path in Load(), so it carries its own leading backslash.
        /// </summary>
        const string m_csCONFIG_FILENAME = @"\DradaTo.Configuration.Pureiblocker.xml";
        /// <summary>
        /// Its ASCII bytes are the repeating XOR key for both reading and writing the settings
        /// file; changing it makes existing files unreadable, and Load then treats them as corrupt.
        /// </summary>
        const string m_csCONFIG_KEY = @"AltaTro";

        #endregion

        #region Private members

        private string m_sPassword;
        private bool m_bStealthMode;
        private bool m_bLocked;
        private bool m_bRegistered;
        private string m_sKey;

        /// <summary>
        /// Target path for Save. Filename is itself serialized, so after a load this holds the path
        /// stored inside the file, not the path that was read.
        /// </summary>
        private string m_sFilename;
        private string m_sAdminUser;

        /// <summary>
        /// Filled by the serializer from repeated User elements; Load then adds any local account
        /// the list lacks.
        /// </summary>
        private List<User> m_listUsers;
        private User m_userCurrent;

        /// <summary>
        /// Offset by the Windows session id so each logged-on session gets its own port, for
        /// example session 2 gives 1666. Because it is static it is not written to the settings
        /// file.
        /// </summary>
        static private int m_iProxyPort = 1664 + System.Diagnostics.Process.GetCurrentProcess().SessionId;
        /// <summary>
        /// The instance the event handlers work on; the session-switch handler replaces it with a
        /// freshly loaded one.
        /// </summary>
        static private ConfigManager m_configGlobalConfiguration = null;
        #endregion

        public static int ProxyPort
        {
            get
            {
                return ConfigManager.m_iProxyPort;
            }
            set
            {
                ConfigManager.m_iProxyPort = value;
            }
        }


        #region Public properties
        /// <summary>
        /// Written as an attribute of the root element, like the other [XmlAttribute] properties;
        /// the only change on disk is the file-wide XOR applied by Save.
        /// </summary>
        [XmlAttribute]
        public string Password
        {
            get
            {
                return m_sPassword;
            }
            set
            {
                m_sPassword = value;
            }
        }

        [XmlAttribute]
        public bool StealthMode
        {
            get
            {
                return m_bStealthMode;
            }
            set
            {
                m_bStealthMode = value;
            }
        }

        [XmlAttribute]
        public bool Locked
        {
            get
            {
                return m_bLocked;
            }
            set
            {
                m_bLocked = value;
            }
        }

        [XmlAttribute]
        public bool Registered
        {
            get
            {
                return m_bRegistered;
            }
            set
            {
                m_bRegistered = value;
            }
        }

        [XmlAttribute]
        public string Key
        {
            get
            {
                return m_sKey;
            }
            set
            {
                m_sKey = value;
            }
        }

        [XmlAttribute]
        public string Filename
        {
            get
            {
                return m_sFilename;
            }
            set
            {
                m_sFilename = value;
            }
        }

        [XmlIgnore]
        public static ConfigManager GlobalConfiguration
        {
            get
            {
                return m_configGlobalConfiguration;
            }
            set
            {
                m_configGlobalConfiguration = value;
            }
        }

        /// <summary>
        /// Has no XmlAttribute, so the serializer writes it as a child element instead of an
        /// attribute.
        /// </summary>
        public string AdministrativeUser
        {
            get
            {
                return m_sAdminUser;
            }
            set
            {
                m_sAdminUser = value;
            }
        }

        /// <summary>
        /// Each user becomes its own User element directly under the root, with no wrapping list
        /// element.
        /// </summary>
        [XmlElement("User")]
        public List<User> Users
        {
            get
            {
                return m_listUsers;
            }
            set
            {
                m_listUsers = value;
            }
        }

        /// <summary>
        /// Not saved; Load sets it by matching Environment.UserName against the list.
        /// </summary>
        [XmlIgnore]
        public User CurrentUser
        {
            get
            {
                return m_userCurrent;
            }
            set
            {
                m_userCurrent = value;
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// XmlSerializer also calls this constructor when it deserializes, so every instance,
        /// loaded or new, subscribes to the system events below until Dispose removes the handlers.
        /// </summary>
        public ConfigManager()
        {
            m_listUsers = new List<User>();
            m_userCurrent = null;
            m_bRegistered = false;
            m_bLocked = false;
            m_bStealthMode = false;

            //
            // Get Notifications for Event changes.
            //
            try
            {
                // If subscribing throws, the empty catch lets construction continue without the
                // handlers.
                Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                Microsoft.Win32.SystemEvents.TimeChanged += new EventHandler(SystemEvents_TimeChanged);
            }
            catch
            {
            }

        }
        #endregion

        /// <summary>
        /// Works on GlobalConfiguration, not on this instance, so GlobalConfiguration and its
        /// CurrentUser must be set or a NullReferenceException is thrown. Every instance that has
        /// not been disposed receives the event, so each one logs and saves once.
        /// </summary>
        void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            formPopup.Message("Time Based Access", "Time Change Detected!");
            DradaTo.Components.Pureiblocker.Logging.CriticalEvent loggingEvent = new DradaTo.Components.Pureiblocker.Logging.CriticalEvent("User " + GlobalConfiguration.CurrentUser.Name + " changed the local system time. This may impact Internet Time Limits and Access Scheduling.");
            GlobalConfiguration.CurrentUser.Config.EventLogger.CriticalEvents.Add(loggingEvent);
            // Saved at once so the logged event is kept on disk.
            GlobalConfiguration.Save();
        }

        /// <summary>
        /// Handles only a console connect or an unlock: it reloads the file from disk and makes the
        /// result the global configuration, which picks up changes saved by another session. A null
        /// Load result or any exception leaves the current global instance in place.
        /// </summary>
        void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            //
            // Try and handle the logon/logoff appropriately
            //
            try
            {
                if ((e.Reason == SessionSwitchReason.ConsoleConnect) || (e.Reason == SessionSwitchReason.SessionUnlock))
                {
                    ConfigManager config = ConfigManager.Load();
                    if (config != null)
                    {
                        //
                        // Dispose of the old one to free the mutex
                        //
                        if (GlobalConfiguration != null)
                        {
                            // Dispose detaches the old instance's system-event handlers, so it
                            // stops reacting to events once it has been replaced.
                            GlobalConfiguration.Dispose();
                            GlobalConfiguration = null;
                        }

                        GlobalConfiguration = config;
                        GlobalConfiguration.Locked = GlobalConfiguration.Locked;
                    }
                }

            }
            catch
            {
            }
        }

        #region Private methods

        /// <summary>
        /// Runs on the worker thread started by InstallBrowsers. Each browser has its own try, so a
        /// failure with one does not stop the other, and errors are discarded.
        /// </summary>
        protected static void InstallBrowserEntry()
        {
            try
            {
                DradaTo.Components.Pureiblocker.Configuration.Browsers.Explorer oBrowser = new DradaTo.Components.Pureiblocker.Configuration.Browsers.Explorer();
                if (oBrowser.Detected())
                {
                    oBrowser.Install();
                    oBrowser.ClearCache();

                }
            }
            catch
            {
            }

            try
            {
                DradaTo.Components.Pureiblocker.Configuration.Browsers.Firefox oBrowser = new DradaTo.Components.Pureiblocker.Configuration.Browsers.Firefox();
                if (oBrowser.Detected())
                {
                    oBrowser.Install();
                    oBrowser.ClearCache();

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once; browser setup goes on in a separate foreground thread, so the caller is
        /// not told when it ends or whether it worked.
        /// </summary>
        public static void InstallBrowsers()
        {
            // set up the delegate object
            System.Threading.ThreadStart threadStart = new System.Threading.ThreadStart(ConfigManager.InstallBrowserEntry);

            // spin the thread up
            System.Threading.Thread thread = new System.Threading.Thread(threadStart);

            // set the thread off and running
            thread.Start();
        }

        /// <summary>
        /// Runs on the calling thread without exception handling; if the first browser step throws,
        /// the second is not attempted.
        /// </summary>
        public static void UnInstallBrowsers()
        {
            DradaTo.Components.Pureiblocker.Configuration.Browsers.Explorer oBrowser = new DradaTo.Components.Pureiblocker.Configuration.Browsers.Explorer();
            if (oBrowser.Detected())
            {
                oBrowser.UnInstall();
            }

            DradaTo.Components.Pureiblocker.Configuration.Browsers.Firefox oBrowser2 = new DradaTo.Components.Pureiblocker.Configuration.Browsers.Firefox();
            if (oBrowser2.Detected())
            {
                oBrowser2.UnInstall();
            }
        }

        /// <summary>
        /// Loads the program configuration (from the default location).
        /// </summary>
        /// <returns>Returns the loaded COnfigManager object, otherwise null on failure</returns>
        public static ConfigManager Load()
        {
            // The folder is created if missing so that the Save at the end of Load has a place to
            // write the file.
            string sFilename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            sFilename += @"\Pureiblocker";

            if (!Directory.Exists(sFilename))
            {
                Directory.CreateDirectory(sFilename);
            }

            return Load(sFilename + m_csCONFIG_FILENAME);
        }

        /// <summary>
        /// Loads the program configuration from the given file.
        /// </summary>
        /// <param name="sFilename">The filename of the configuration settings file to load</param>
        /// <returns>Returns the loaded COnfigManager object, otherwise null on failure</returns>
        public static ConfigManager Load(string sFilename)
        {
            return Load(sFilename, true);
        }

        /// <summary>
        /// Loads the program configuration from the given file.
        /// </summary>
        /// <param name="sFilename">The filename of the configuration settings file to load</param>
        /// <param name="bTryBackup">Whether the backup file may be used or updated</param>
        /// <returns>Returns the loaded COnfigManager object, otherwise null on failure</returns>
        public static ConfigManager Load(string sFilename, bool bTryBackup)
        {
            ConfigManager rVal;

            //
            // Build the name of the back up file
            //
            string sBakFilename = Path.GetDirectoryName(sFilename) + @"\";
            // For dir\DradaTo.Configuration.Pureiblocker.xml this gives
            // dir\DradaTo.Configuration.Pureiblocker.BAK.
            sBakFilename += Path.GetFileNameWithoutExtension(sFilename) + @".BAK";

            GrantPermissions(sFilename);
            GrantPermissions(sBakFilename);

            if (File.Exists(sFilename))
            {
                try
                {
                    //
                    // OPEN AND DECRYPT THE FILE WITH THE CONFIG KEY
                    //
                    FileStream file = File.OpenRead(sFilename);
                    // The whole file goes into one buffer. An empty file makes Encrypt return
                    // null, the string decode then throws, and the catch below treats the file as
                    // corrupt.
                    byte[] bytesFileBuffer = new byte[file.Length];
                    file.Read(bytesFileBuffer, 0, bytesFileBuffer.Length);
                    file.Close();

                    byte[] bytesKeyBuffer = Encoding.ASCII.GetBytes(m_csCONFIG_KEY);

                    // XOR with the same key undoes itself, so Encrypt also reverses what Save
                    // wrote.
                    byte[] bytesEncryptBuffer = Encrypt(bytesFileBuffer, bytesKeyBuffer);
                    
                    string sTemp = Encoding.UTF8.GetString(bytesEncryptBuffer);
                    StringReader rdrFile = new StringReader(sTemp);

                    XmlSerializer serializer = new XmlSerializer(typeof(ConfigManager));
                    // The serializer creates the instance through the public constructor, then
                    // fills the public read/write properties.
                    rVal = (ConfigManager)serializer.Deserialize(rdrFile);
                    rdrFile.Close();

                    //
                    // UPDATE THE BACK UP FILE HERE
                    //
                    if (bTryBackup)
                    {
                        // The backup is replaced only by a copy that has just been read
                        // successfully.
                        if (File.Exists(sBakFilename))
                        {
                            File.Delete(sBakFilename);
                        }

                        if (File.Exists(sFilename))
                        {
                            File.Copy(sFilename, sBakFilename, true);
                        }

                        GrantPermissions(sFilename);
                        GrantPermissions(sBakFilename);
                    }

                }
                catch (Exception)
                {
                    //
                    // MAY BE CORRUPT, ATTEMPT BACK UP
                    //
                    if (bTryBackup)
                    {
                        //
                        // COPY BACKUP FILE OVER CORRUPT FILE
                        //
                        if (File.Exists(sFilename))
                        {
                            // The bad file is removed first, so a missing backup leaves no main
                            // file instead of the corrupt one.
                            File.Delete(sFilename);
                        }

                        if (File.Exists(sBakFilename))
                        {
                            File.Copy(sBakFilename, sFilename, true);
                        }

                        GrantPermissions(sFilename);
                        GrantPermissions(sBakFilename);

                        // Retries once with bTryBackup false, so the recursion stops there. Trace:
                        // corrupt file with no backup means the file is deleted, nothing is
                        // copied, and the retry takes the no-file branch and returns a fresh
                        // default configuration, not null.
                        return Load(sFilename, false);
                    }
                    else
                    {
                        // The second pass also failed, so both copies are deleted and the next
                        // Load starts from defaults.
                        if (File.Exists(sFilename))
                        {
                            File.Delete(sFilename);
                        }
                        if (File.Exists(sBakFilename))
                        {
                            File.Delete(sBakFilename);
                        }
                        GrantPermissions(sFilename);
                        GrantPermissions(sBakFilename);

                        //
                        // CORRUPT FILE, AND NO BACKUP
                        //
                        rVal = new ConfigManager();
                        rVal.Filename = sFilename;
                        rVal.Dispose();

                        return null;

                    }
                }

            }
            else
            {
                //
                // NO FILE, RESTORE FROM BACKUP IF THERE IS ONE
                //
                if (File.Exists(sBakFilename))
                {
                    // Restores the backup and retries with bTryBackup false; that pass reads the
                    // restored copy and, if it succeeds, does not rewrite the backup.
                    File.Delete(sFilename);
                    File.Copy(sBakFilename, sFilename, true);

                    GrantPermissions(sFilename);
                    GrantPermissions(sBakFilename);

                    return Load(sFilename, false);
                }
                else
                {
                    // Neither file exists, so defaults are used and the Save at the end creates
                    // the file.
                    rVal = new ConfigManager();
                    rVal.Filename = sFilename;
                }
            }

            //
            // CASCADE DOWN THE USERS
            //
            List<string> users = User.GetLocalUsers();

            //
            // STEP THROUGH LIST OF LOCAL USERS TO MAKE SURE THEY ARE IN LIST
            //
            foreach (string sUser in users)
            {
                // Names are compared with ==, so matching is exact and case-sensitive; an entry
                // that differs only in case leads to a second entry for the same account.
                bool bExist = false;

                foreach (User user in rVal.Users)
                {
                    if (sUser == user.Name)
                    {
                        bExist = true;
                        break;
                    }
                }

                if (!bExist)
                {
                    //
                    // FAILED SOME WHERE, RECREATE USER
                    // - Skip dynamically created accounts...
                    //
                    if ((!sUser.StartsWith("IUSR_")) && (!sUser.StartsWith("IWAM_")) && (!sUser.StartsWith("SUPPORT_"))
                        && (sUser != "ASPNET") && (sUser != "HelpAssistant"))
                    {
                        // Only accounts that pass the name test above get an entry, each with a
                        // fresh LocalConfig.
                        User newUser = new User();
                        newUser.Name = sUser;
                        newUser.Config = new LocalConfig();
                        rVal.Users.Add(newUser);
                    }
                }
            }

            //
            // CURRENT USER
            //
            string sCurrUser = Environment.UserName;

            if (rVal.Users != null)
            {
                foreach (User user in rVal.Users)
                {
                    // If the list holds duplicates, the first entry with the signed-in name wins.
                    if (user.Name == sCurrUser)
                    {
                        rVal.CurrentUser = user;
                        break;
                    }
                }
            }

            // Added without the account-name filter above, so the account running the program ends
            // up with an entry and a non-null CurrentUser.
            if (rVal.CurrentUser == null)
            {
                User user = new User();
                user.Name = sCurrUser;
                user.Config = new LocalConfig();
                rVal.Users.Add(user);
                rVal.CurrentUser = user;
            }


            //
            // SAVE CONFIGURATION
            //
            rVal.Save();

            // The result of Save is ignored, so Load still returns the configuration when the
            // write back fails.
            return rVal;
        }

        /// <summary>
        /// Because the mutex is named, other processes that open the same name share it, and their
        /// Save calls write the file one at a time.
        /// </summary>
        static Mutex m_mutexSave = new Mutex(false, "www.webfilter.example");
        
        /// <summary>
        /// Saves the program configuration to the file location specified when it was created or read.
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            try
            {
                // WaitOne() with no timeout blocks until the mutex is free.
                if (!m_mutexSave.WaitOne())
                {
                    return false;
                }

                //
                // ASSUME FILE WAS LOADED FROM A VALID SOURCE
                //
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigManager));
                // Serialized to a string first so the whole document can be XORed as one buffer
                // before the file is touched.
                StringWriter wrtFile = new StringWriter();
                serializer.Serialize(wrtFile, this);

                string sTemp = wrtFile.ToString();
                wrtFile.Close();

                //
                // GET THE BYTES TO ENCRYPT AND WRITE
                //
                byte[] bytesFileBuffer = Encoding.UTF8.GetBytes(sTemp);
                byte[] bytesKeyBuffer = Encoding.ASCII.GetBytes(m_csCONFIG_KEY);

                // The same XOR routine Load uses; the bytes on disk are the UTF-8 text XORed with
                // the repeating key.
                byte[] bytesEncryptBuffer = Encrypt(bytesFileBuffer, bytesKeyBuffer);
                // The old file is deleted before the new one is created, so a failure between
                // these steps leaves no main file; Load then restores from the .BAK.
                File.Delete(m_sFilename);

                FileStream file = File.Create(m_sFilename);
                file.Write(bytesEncryptBuffer, 0, bytesEncryptBuffer.Length);
                file.Close();

                // Applied again because File.Create made a new file.
                GrantPermissions(Filename);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every exit path, exceptions included, so the mutex is released after the
                // write.
                m_mutexSave.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds an Allow rule to the file's existing ACL instead of replacing it. Any failure, such
        /// as a file that does not exist yet, is ignored, which lets Load call this before the
        /// files exist.
        /// </summary>
        public static void GrantPermissions(string sFilename)
        {
            //
            // ATTEMPT AN ADD OF PERMISSION FOR EVERYONE.  THIS ALLOWS FOR "RUN" AS BOTH POWER USER AND ADMIN
            // - Modify lets each account read, write and replace the file, but not change its permissions
            //
            try
            {
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "Everyone",
                    FileSystemRights.Modify,
                    AccessControlType.Allow);

                FileSecurity security = File.GetAccessControl(sFilename);
                security.AddAccessRule(rule);

                File.SetAccessControl(sFilename, security);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Encrypts the given data using the given key.  NULL if input parameters are invalid.
        /// </summary>
        /// <param name="bytesData">Data to be encrypted</param>
        /// <param name="bytesKey">Key to encrypt/decrypt</param>
        /// <returns>The encrypted buffer.</returns>
        public static byte[] Encrypt(byte[] bytesData, byte[] bytesKey)
        {
            //
            // VALIDATE INPUT PARAMETERS
            //
            if ((bytesData == null) || (bytesKey == null))
            {
                return null;
            }

            // Empty input also returns null instead of an empty array.
            if ((bytesData.Length == 0) || (bytesKey.Length == 0))
            {
                return null;
            }

            // Repeating-key XOR: data byte i is XORed with key byte i mod key length. With a
            // 3-byte key and 5 data bytes the key indexes used are 0,1,2,0,1. The output is as
            // long as the input, and running it twice with the same key gives the input back.
            int iByteIndex = 0;
            int iKeyIndex = 0;
            int iDataLength = bytesData.Length;
            int iKeyLength = bytesKey.Length;

            byte[] bytesOut = new byte[iDataLength];

            for (iByteIndex = 0; iByteIndex < iDataLength; iByteIndex++)
            {
                //
                // XOR THE BYTE
                //
                bytesOut[iByteIndex] = (byte)(bytesData[iByteIndex] ^ bytesKey[iKeyIndex]);

                //
                // ITERATE KEY INDEX
                //
                iKeyIndex++;

                // Resets the key index here, which gives the same result as a modulo.
                if (iKeyIndex == iKeyLength)
                {
                    iKeyIndex = 0;
                }

            }

            //
            // DONE
            //
            return bytesOut;
        }

        /// <summary>
        /// Returns the resource location to an embedded file store.  Be sure to include <Path><Filename>.<Type> syntax.
        /// </summary>
        /// <param name="sResource">The embedded file to load.  Be sure to include <Path><Filename>.<Type> syntax.</param>
        /// <returns>Returns the resource location.</returns>
        public static string GetResourceFilename(string sResource)
        {
            //
            // BUILD URL LOCATION
            //
            string sFile = System.Windows.Forms.Application.StartupPath;
            // Example: "Images/logo.gif" becomes <startup
            // folder>\DradaTo.Resources.Pureiblocker.dll/Images/logo.gif; the path is only built
            // and is never checked for existence.
            sFile += @"\DradaTo.Resources.Pureiblocker.dll/";
            sFile += sResource;

            return sFile;
        }

        /// <summary>
        /// The return value covers only the Run-key write, because BHO registration errors are
        /// discarded. If the key cannot be opened for writing, or OpenSubKey returns null, the
        /// exception is caught and false is returned.
        /// </summary>
        public static bool Install()
        {
            //
            // ADD TO BHO LISTING
            //
            try
            {
                DradaTo.Components.Pureiblocker.BrowserHelper.Filter.RegisterBHO(typeof(DradaTo.Components.Pureiblocker.BrowserHelper.Filter));
            }
            catch
            {
            }

            //
            // ADD TO STARTUP
            //
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigManager.m_csCONFIG_STARTUPKEY, true);
                // Stores the running executable's path so Windows starts it at each logon.
                key.SetValue(ConfigManager.m_csCONFIG_APPNAME, System.Windows.Forms.Application.ExecutablePath);
                key.Close();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// As in Install, the result covers only the registry step.
        /// </summary>
        public static bool Uninstall()
        {
            //
            // REMOVE FROM BHO LISTING
            //
            try
            {
                DradaTo.Components.Pureiblocker.BrowserHelper.Filter.UnregisterBHO(typeof(DradaTo.Components.Pureiblocker.BrowserHelper.Filter));
            }
            catch
            {
            }

            //
            // NO LONGER START UP EACH TIME
            //
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigManager.m_csCONFIG_STARTUPKEY, true);
                try
                {
                    // DeleteValue throws when the value is absent, so a second uninstall returns
                    // false; the finally still closes the key.
                    key.DeleteValue(ConfigManager.m_csCONFIG_APPNAME);
                }
                finally
                {
                    key.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only detaches the system-event handlers, and the static save mutex is left alone.
        /// Removing with new delegate objects works because delegates compare equal by target and
        /// method.
        /// </summary>
        public void Dispose()
        {
            //
            // Dispose of the system events.
            //
            try
            {
                Microsoft.Win32.SystemEvents.SessionSwitch -= new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                Microsoft.Win32.SystemEvents.TimeChanged -= new EventHandler(SystemEvents_TimeChanged);
            }
            catch
            {
            }
        }

        #endregion
    }
}
