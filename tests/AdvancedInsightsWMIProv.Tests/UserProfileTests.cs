/*
 * Checks VELVEREN_UserProfile, which combines three sources for each profile. Win32_UserProfile
 * instances supply the profiles, ProfileList keys supply the load and unload times, and the
 * profile folders supply the size. Profile writes both the WMI instance and the registry key for
 * one SID. The tests then check enumeration (account name, size, last log-on and the warning for a
 * missing folder) and DeleteProfile's effect on the folder, the key and later enumeration.
 */
using AdvancedInsightsWMIProv.ManagementClasses;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class UserProfileTests
    {
        private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";

        // A profile in WMI and its ProfileList key, with its load and unload times as FILETIME
        // halves.
        private static string Profile(StandInMachine machine, string sid, DateTime load, DateTime unload)
        {
            // The folder itself is not created here; tests that want a size create it.
            string path = Path.Combine(machine.Root, "profiles", sid);
            machine.Wmi(@"root\cimv2", "Win32_UserProfile", new { SID = sid, LocalPath = path, Special = false, Loaded = false });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProfileList + sid))
            {
                key.SetValue("ProfileImagePath", path);
                // The 64-bit FILETIME is split into two DWORDs: the high half is shifted right by
                // 32, and the low half is the truncating int cast. For example, 0x0000000100000002
                // stores High 1 and Low 2.
                key.SetValue("LocalProfileLoadTimeHigh", (int)(load.ToFileTime() >> 32), RegistryValueKind.DWord);
                key.SetValue("LocalProfileLoadTimeLow", (int)load.ToFileTime(), RegistryValueKind.DWord);
                key.SetValue("LocalProfileUnloadTimeHigh", (int)(unload.ToFileTime() >> 32), RegistryValueKind.DWord);
                key.SetValue("LocalProfileUnloadTimeLow", (int)unload.ToFileTime(), RegistryValueKind.DWord);
            }
            return path;
        }

        [Fact]
        public void UserProfile_job_lists_each_profile_with_size_account_and_last_log_on()
        {
            StandInMachine machine = new StandInMachine();
            // Here the load time is later than the unload time, so the load time is the expected
            // LastLoggedIn.
            string path = Profile(machine, "S-1-5-20", new DateTime(2026, 12, 1, 8, 30, 0), new DateTime(2026, 11, 20, 9, 0, 0));
            Directory.CreateDirectory(Path.Combine(path, "Documents"));
            using (FileStream file = File.Create(Path.Combine(path, "Documents", "big.vhd")))
            {
                // 3 << 29 is 1,610,612,736 bytes, exactly 1.5 × 2^30, so SizeGB is "1.50"; the
                // one-byte notes.txt does not change two decimals.
                file.SetLength(3L << 29);
            }
            File.WriteAllText(Path.Combine(path, "notes.txt"), "x");
            // This profile's folder is never created.
            Profile(machine, "S-1-5-21-7-7001", new DateTime(2026, 11, 19, 18, 10, 0), new DateTime(2026, 12, 1, 17, 45, 0));

            var profiles = VELVEREN_UserProfile.Enumerate().Cast<VELVEREN_UserProfile>().ToList();

            Assert.Equal((path, @"NT AUTHORITY\NETWORK SERVICE", "1.50", "2026-12-01 08:30:00"), (profiles[0].Path, profiles[0].AccountName, profiles[0].SizeGB, profiles[0].LastLoggedIn));
            // The unload time is the later here; the folder is missing, so no size, and a warning.
            Assert.Equal(("S-1-5-21-7-7001", "Unknown", null, "2026-12-01 17:45:00"), (profiles[1].SID, profiles[1].AccountName, profiles[1].SizeGB, profiles[1].LastLoggedIn));
            Assert.Contains("Unable to enumerate profile size.", machine.Log);
        }

        [Fact]
        public void DeleteProfile_removes_the_folder_and_key_and_fails_for_an_unknown_sid()
        {
            StandInMachine machine = new StandInMachine();
            // The times do not matter for deletion.
            string path = Profile(machine, "S-1-5-21-7-7002", DateTime.Now, DateTime.Now);
            Directory.CreateDirectory(Path.Combine(path, "Documents"));
            Profile(machine, "S-1-5-21-7-7003", DateTime.Now, DateTime.Now);

            Assert.True(VELVEREN_UserProfile.DeleteProfile("S-1-5-21-7-7002"));
            Assert.False(Directory.Exists(path));
            // The run's registry stores keys as lowercase folders separated by slashes, so the
            // key's folder is checked directly.
            Assert.False(Directory.Exists(Path.Combine(StandInMachine.RegistryRoot, "LocalMachine", ProfileList.ToLowerInvariant().Replace('\\', '/') + "s-1-5-21-7-7002")));
            // The profile's WMI instance goes with it, so the profiles left are still listed.
            Assert.Equal("S-1-5-21-7-7003", VELVEREN_UserProfile.Enumerate().Cast<VELVEREN_UserProfile>().Single().SID);

            // An unknown SID returns false and logs the failure instead of throwing.
            Assert.False(VELVEREN_UserProfile.DeleteProfile("S-1-5-21-7-9999"));
            Assert.Contains("DeleteProfile() failed", machine.Log);
        }
    }
}
