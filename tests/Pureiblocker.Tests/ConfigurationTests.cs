/*
 * Checks the configuration store in four ways. A saved configuration must load back with every
 * kind of setting a user holds, and a corrupt or missing file must fall back first to its .BAK
 * copy and then to defaults. The weekly schedule must bar exactly its switched-off days and hours.
 * The private time-change and session-switch handlers are reached by reflection and must log,
 * save, notify and reload as expected.
 */
using System;
using System.IO;
using System.Reflection;
using DradaTo.Components.Pureiblocker.Configuration;
using DradaTo.Components.Pureiblocker.Logging;
using Microsoft.Win32;
using Xunit;

namespace Pureiblocker.Tests {
    public class ConfigurationTests {
        [Fact]
        public void StoreKeepsEverythingAUserHoldsAndAddsTheLocalAccounts() {
            string sPath = TestConfig.NewPath();
            // Loading a path that has no file creates the file at once.
            ConfigManager config = ConfigManager.Load(sPath);
            Assert.True(File.Exists(sPath));
            Assert.DoesNotContain("<ConfigManager", File.ReadAllText(sPath));
            Assert.Equal(Environment.UserName, config.CurrentUser.Name);
            // The current user must be both a local account and one of the stored users.
            Assert.Contains(Environment.UserName, User.GetLocalUsers());
            Assert.Contains(config.Users, u => u.Name == Environment.UserName);

            LocalConfig local = config.CurrentUser.Config;
            // Each kind of setting is changed from its default, including a detail with "ë" that
            // must survive the file's encoding.
            local.InternetScheduled = true;
            local.InternetSchedule.Hours[21].Active = false;
            local.InternetTimeLimited = true;
            local.InternetTimeLimit = new TimeSpanSegment(2, 30, 0);
            local.CustomBannedDomains.Add("banned.example.net");
            local.CustomAllowedDomains.Add("allowed.example.org");
            local.PersonalDetails.Add("zoë@example.org");
            ApplicationDetail application = new ApplicationDetail();
            application.Name = "Game";
            application.ProcessName = "GAME";
            application.IsBanned = true;
            local.Applications.Add(application);
            local.EventLogger.CriticalEvents.Add(new CriticalEvent("clock changed"));
            Assert.True(config.Save());

            LocalConfig loaded = ConfigManager.Load(sPath).CurrentUser.Config;
            Assert.True(loaded.InternetScheduled);
            Assert.Equal(7, loaded.InternetSchedule.Days.Length);
            Assert.Equal(24, loaded.InternetSchedule.Hours.Length);
            Assert.False(loaded.InternetSchedule.Hours[21].Active);
            // Hour 20 staying active shows that only the changed hour was stored as off, and the
            // arrays keep 7 days and 24 hours.
            Assert.True(loaded.InternetSchedule.Hours[20].Active);
            Assert.True(loaded.InternetTimeLimited);
            // TimeSpanSegment(2, 30, 0) must read back as 2 hours 30 minutes.
            Assert.Equal(new TimeSpan(2, 30, 0), loaded.InternetTimeLimit.ToTimeSpan());
            Assert.Equal(new[] { "banned.example.net" }, loaded.CustomBannedDomains);
            Assert.Equal(new[] { "allowed.example.org" }, loaded.CustomAllowedDomains);
            Assert.Equal(new[] { "zoë@example.org" }, loaded.PersonalDetails);
            Assert.Single(loaded.Applications);
            Assert.Equal("GAME", loaded.Applications[0].ProcessName);
            Assert.True(loaded.Applications[0].IsBanned);
            Assert.Equal("clock changed", Assert.Single(loaded.EventLogger.CriticalEvents).Message);
        }

        [Fact]
        public void CorruptOrMissingFileIsRestoredFromTheBackupElseStartsAfresh() {
            string sPath = TestConfig.NewPath();
            // The backup lies beside the file, with the same name and the extension .BAK.
            string sBackup = Path.ChangeExtension(sPath, ".BAK");
            ConfigManager config = ConfigManager.Load(sPath);
            config.CurrentUser.Config.CustomBannedDomains.Add("kept.example.net");
            config.Save();
            // The backup is checked after a second Load of the saved, sound file; the next steps
            // show that it holds kept.example.net.
            ConfigManager.Load(sPath);
            Assert.True(File.Exists(sBackup));

            // Text that does not parse, and then no file at all, are each answered from the
            // backup.
            File.WriteAllText(sPath, "not a configuration");
            Assert.Contains("kept.example.net", ConfigManager.Load(sPath).CurrentUser.Config.CustomBannedDomains);

            File.Delete(sPath);
            Assert.Contains("kept.example.net", ConfigManager.Load(sPath).CurrentUser.Config.CustomBannedDomains);

            // When neither file is usable, Load starts from defaults: no banned domains and not
            // registered.
            File.Delete(sBackup);
            File.WriteAllText(sPath, "not a configuration");
            ConfigManager fresh = ConfigManager.Load(sPath);
            Assert.Empty(fresh.CurrentUser.Config.CustomBannedDomains);
            Assert.False(fresh.Registered);
        }

        [Fact]
        public void ScheduleBarsItsDaysAndHoursAndAllowsTheRest() {
            // A new week allows every day and hour, and CheckState is true when access is allowed;
            // the fixed time is a Sunday at noon.
            WeekSegment week = new WeekSegment();
            DateTime dtSundayNoon = new DateTime(2026, 12, 13, 12, 0, 0);
            Assert.True(week.CheckState(dtSundayNoon));

            // Turning hour 12 off bars noon but not 13:00.
            week.Hours[12].Active = false;
            Assert.False(week.CheckState(dtSundayNoon));
            Assert.True(week.CheckState(dtSundayNoon.AddHours(1)));

            week.Hours[12].Active = true;
            // With the hour back on and Sunday off, noon plus 11 hours is Sunday 23:00 and barred,
            // while a day later, Monday noon, is allowed.
            week.Days[(int)DayOfWeek.Sunday].Active = false;
            Assert.False(week.CheckState(dtSundayNoon.AddHours(11)));
            Assert.True(week.CheckState(dtSundayNoon.AddDays(1)));
        }

        [Fact]
        public void TimeChangeIsLoggedAndSavedAndAnUnlockedSessionReloadsTheConfiguration() {
            ConfigManager config = TestConfig.Global();
            // Windows raises SystemEvents.TimeChanged and SessionSwitch; Mono never does, so the
            // handlers are called as Windows would.
            typeof(ConfigManager).GetMethod("SystemEvents_TimeChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(config, new object[] { null, EventArgs.Empty });

            // A new Load must find exactly one event, so the handler saves the configuration as
            // well as logging; it must also open a "Time Based Access" notice.
            CriticalEvent logged = Assert.Single(ConfigManager.Load(config.Filename).CurrentUser.Config.EventLogger.CriticalEvents);
            Assert.Contains("User " + Environment.UserName + " changed the local system time", logged.Message);
            Assert.NotNull(TestConfig.OpenForm("Time Based Access"));

            MethodInfo switched = typeof(ConfigManager).GetMethod("SystemEvents_SessionSwitch", BindingFlags.NonPublic | BindingFlags.Instance);
            // Locking leaves the configuration object in place; unlocking replaces the global
            // configuration with one loaded afresh from the default file.
            switched.Invoke(config, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock) });
            Assert.Same(config, ConfigManager.GlobalConfiguration);
            switched.Invoke(config, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock) });
            Assert.NotSame(config, ConfigManager.GlobalConfiguration);
            Assert.Equal(ConfigManager.Load().Filename, ConfigManager.GlobalConfiguration.Filename);
        }
    }
}
