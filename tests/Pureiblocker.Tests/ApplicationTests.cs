using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DradaTo.Components.Pureiblocker.Configuration;
using Xunit;

namespace Pureiblocker.Tests {
    public class ApplicationTests {
        /// <summary> A shortcut as Windows writes it: header, target ID list, LinkInfo with a local path, NAME_STRING. </summary>
        private static void WriteShortcut(string sFile, string sTarget, string sDescription) {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Each int write takes four bytes: the header size 0x4C, the shell link CLSID, the
            // link flags (target ID list, LinkInfo, name string, Unicode) and the archive file
            // attribute. Together these make 0x1C bytes, so 0x30 zero bytes fill the time, size,
            // icon, show and hotkey fields up to 0x4C.
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(0x01 | 0x02 | 0x04 | 0x80);
            writer.Write(0x20);
            writer.Write(new byte[0x4C - 0x1C]);
            // An ID list of two bytes that holds only its zero terminator, so the target comes
            // from LinkInfo alone.
            writer.Write((ushort)2);
            writer.Write((ushort)0);

            // The path is stored null-terminated in Encoding.Default. LinkInfo is its 0x1C-byte
            // header, a 0x11-byte VolumeID, this path and one zero byte for an empty common path
            // suffix, which gives the size written next; for example, a 40-byte path makes
            // 28+17+40+1 = 86 bytes.
            byte[] abPath = Encoding.Default.GetBytes(sTarget + "\0");
            int iHeader = 0x1C, iVolume = 0x11;
            writer.Write(iHeader + iVolume + abPath.Length + 1);
            writer.Write(iHeader);
            // Flag 1 marks a VolumeID and a local base path as present. The offsets put the
            // VolumeID right after the header, the path right after the VolumeID, no network part
            // (0) and the suffix right after the path.
            writer.Write(1);
            writer.Write(iHeader);
            writer.Write(iHeader + iVolume);
            writer.Write(0);
            writer.Write(iHeader + iVolume + abPath.Length);
            // The VolumeID holds its size, drive type 3 (a fixed disk), a serial number, the label
            // offset 0x10 and one zero byte as an empty label, 17 bytes in all.
            writer.Write(iVolume);
            writer.Write(3);
            writer.Write(0x1234ABCD);
            writer.Write(0x10);
            writer.Write((byte)0);
            writer.Write(abPath);
            writer.Write((byte)0);

            // Because the Unicode flag is set, NAME_STRING is a character count followed by UTF-16
            // text with no terminator; the four zero bytes after it end the file as an empty
            // extra-data block.
            writer.Write((ushort)sDescription.Length);
            writer.Write(Encoding.Unicode.GetBytes(sDescription));
            writer.Write(0);
            File.WriteAllBytes(sFile, stream.ToArray());
        }

        /// <summary>
        /// A copy of /bin/sleep under a new name runs as a process of that name, which the code
        /// under test can match; each copy sleeps 60 seconds unless it is killed.
        /// </summary>
        private static Process StartNamed(string sFolder, string sName) {
            string sFile = Path.Combine(sFolder, sName);
            File.Copy("/bin/sleep", sFile, true);
            return Process.Start(sFile, "60");
        }

        [Fact]
        public void DetectApplicationsListsTheExeShortcutsOfTheStartMenu() {
            // Under Mono the Start menu is empty and the all-users folder is /usr/share; the search
            // there asks for "*.LNK", which a case-sensitive file system matches only in upper case.
            string sMenu = "/usr/share/Pureiblocker Test " + Guid.NewGuid().ToString("N");
            try {
                // The Games subfolder checks that shortcuts below the menu's top level are found;
                // the readme shortcut checks that a target which is not an .exe is left out.
                Directory.CreateDirectory(sMenu + "/Games");
                WriteShortcut(sMenu + "/Games/Space Pib.LNK", @"C:\Program Files\Space Pib\spacepib.exe", "Flies through space");
                WriteShortcut(sMenu + "/Read Me.LNK", @"C:\Program Files\Space Pib\readme.txt", "Notes");

                List<ApplicationDetail> listFound = ApplicationDetail.DetectApplications();
                // The process name is the target's file name without extension, upper-cased; the
                // name is the shortcut's file name without ".LNK".
                ApplicationDetail found = Assert.Single(listFound, a => a.ProcessName == "SPACEPIB");
                Assert.Equal("Space Pib", found.Name);
                Assert.Equal("Flies through space", found.Description);
                Assert.DoesNotContain(listFound, a => a.ProcessName == "README");
            } finally {
                Directory.Delete(sMenu, true);
            }
        }

        [Fact]
        public void ProcessApplicationsEndsBannedProcessesAndStartsTheWatchdogOnlyWhenNoneRuns() {
            string sFolder = Path.GetDirectoryName(TestConfig.NewPath());
            string sMarker = Path.Combine(sFolder, "watchdog-started");
            // The watchdog is started from the program's own folder, here the test runner's.
            string sWatchdog = Application.StartupPath + "/DradaTo.Applications.Shadow.exe";
            File.WriteAllText(sWatchdog, "#!/bin/sh\ntouch '" + sMarker + "'\n");
            Process.Start("chmod", "+x \"" + sWatchdog + "\"").WaitForExit();
            ApplicationDetail banned = new ApplicationDetail();
            banned.Name = "Banned Game";
            // The list holds upper-case names while the running copies are lower case, so matching
            // must ignore case.
            banned.ProcessName = "PIBBANNED";
            banned.IsBanned = true;
            ApplicationDetail allowed = new ApplicationDetail();
            allowed.ProcessName = "PIBALLOWED";
            List<ApplicationDetail> listApplications = new List<ApplicationDetail>(new[] { banned, allowed });

            // A running process with the watchdog's name must keep the first call from starting
            // the watchdog.
            Process watchdog = StartNamed(sFolder, "DradaTo.Applications.Shadow");
            Process bannedProcess = StartNamed(sFolder, "pibbanned");
            Process allowedProcess = StartNamed(sFolder, "piballowed");
            try {
                ApplicationDetail.ProcessApplications(listApplications);
                Assert.True(bannedProcess.WaitForExit(5000));
                Assert.False(allowedProcess.HasExited);
                Assert.NotNull(TestConfig.OpenForm("Application Blocked"));
                // The half-second wait gives a watchdog started by mistake time to touch the
                // marker before the marker's absence is checked.
                Thread.Sleep(500);
                Assert.False(File.Exists(sMarker));

                // Once the watchdog's namesake is gone, the second call must start the script, and
                // the allowed copy must still survive.
                watchdog.Kill();
                watchdog.WaitForExit();
                ApplicationDetail.ProcessApplications(listApplications);
                Assert.True(TestConfig.WaitFor(() => File.Exists(sMarker)));
                Assert.False(allowedProcess.HasExited);
            } finally {
                File.Delete(sWatchdog);
                // The banned copy has already exited; any copy still running is killed so that no
                // sleep outlives the test.
                foreach (Process process in new[] { watchdog, bannedProcess, allowedProcess }) {
                    if (!process.HasExited) {
                        process.Kill();
                    }
                }
            }
        }
    }
}
