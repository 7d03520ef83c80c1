using AdvancedInsightsWMIProv.ManagementClasses;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using WmicStandIn;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class UserAppsTests
    {
        /// <summary>
        /// Ends with a backslash so an app's subkey name can be appended directly.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        [Fact]
        public void UserApps_job_lists_the_apps_of_each_profile_loading_a_hive_that_is_not_loaded()
        {
            StandInMachine machine = new StandInMachine();
            // S-1-5-19 is marked loaded and has a path that does not exist. The second profile is
            // not loaded, and its hive lies in its folder under the machine's root.
            machine.Wmi(@"root\cimv2", "Win32_UserProfile", new { SID = "S-1-5-19", LocalPath = "/nonexistent", Special = false, Loaded = true })
                .Wmi(@"root\cimv2", "Win32_UserProfile", new { SID = "S-1-5-21-9-9001", LocalPath = Path.Combine(machine.Root, "p9001"), Special = false, Loaded = false });
            using (RegistryKey key = Registry.Users.CreateSubKey(@"S-1-5-19\" + Uninstall + "notes"))
            {
                key.SetValue("DisplayName", "Contoso Notes");
                key.SetValue("InstallDate", "20240115");
            }
            // The unloaded hive is a folder named NTUSER.DAT holding lowercase key folders with a
            // values.xml, the same layout the run's registry folder uses.
            machine.Write(@"p9001/NTUSER.DAT/software/microsoft/windows/currentversion/uninstall/chat/values.xml",
                "<values><value name=\"DisplayName\" type=\"string\">Woodgrove Chat</value><value name=\"InstallLocation\" type=\"string\">/opt/chat</value></values>");

            var apps = VELVEREN_UserApps.Enumerate().Cast<VELVEREN_UserApps>().ToList();

            Assert.Equal(new[] { "Contoso Notes", "Woodgrove Chat" }, apps.Select(a => a.DisplayName));
            // InstallDate 20240115 is reformatted, and this well-known SID resolves to an account
            // name, while the unknown SID in the next row stays as written.
            Assert.Equal((@"NT AUTHORITY\LOCAL SERVICE", "2024-01-15 00:00:00"), (apps[0].User, apps[0].InstallDate));
            Assert.Equal(("S-1-5-21-9-9001", "/opt/chat"), (apps[1].User, apps[1].InstallLocation));
            // The hive it loaded is unloaded again; the one that was loaded stays.
            Assert.False(Directory.Exists(Path.Combine(StandInMachine.RegistryRoot, "Users", "s-1-5-21-9-9001")));
            // Hives show up as lowercase SID folders under RegistryRoot\Users, so the folder's
            // presence tells whether the hive is loaded.
            Assert.True(Directory.Exists(Path.Combine(StandInMachine.RegistryRoot, "Users", "s-1-5-19")));
            // A get by key finds the app by its InstallLocation.
            Assert.Equal("Woodgrove Chat", ((VELVEREN_UserApps)Program.Bind(typeof(VELVEREN_UserApps), "/opt/chat")).DisplayName);
        }

        // InstallLocation falls back to BundleCachePath, then to DisplayIcon's folder.
        [Theory]
        [InlineData("/opt/app", "/cache/setup.exe", null, "/opt/app")]
        [InlineData(null, "/cache/setup.exe", @"C:\App\app.exe,0", "/cache/setup.exe")]
        [InlineData(null, null, @"C:\App\app.exe,0", @"C:\App\")]
        public void InstallLocation_falls_back_to_the_bundle_then_the_icon(string location, string bundle, string icon, string expected)
        {
            // In the icon case the ",0" index is dropped and the folder is kept with its trailing
            // backslash.
            Assert.Equal(expected, new VELVEREN_UserApps(new UserAppReg { InstallLocation = location, BundleCachePath = bundle, DisplayIcon = icon }).InstallLocation);
        }

        // InstallDate: yyyyMMdd (dashes allowed), else the folder's or the bundle's creation
        // time, else as written.
        [Fact]
        public void InstallDate_is_reformatted_or_taken_from_the_folder_or_bundle()
        {
            // A fresh, empty Root folder serves as the install location, and a file created in it
            // serves as the bundle.
            string folder = new StandInMachine().Root;
            string bundle = Path.Combine(folder, "setup.exe");
            File.WriteAllText(bundle, "");
            string created = Directory.GetCreationTime(folder).ToString("yyyy-MM-dd HH:mm:ss");

            // The dashes are removed before the yyyyMMdd parse, and the time is set to midnight.
            Assert.Equal("2023-07-04 00:00:00", new VELVEREN_UserApps(new UserAppReg { InstallDate = "2023-07-04" }).InstallDate);
            // Text that does not parse is returned unchanged.
            Assert.Equal("July 2023", new VELVEREN_UserApps(new UserAppReg { InstallDate = "July 2023" }).InstallDate);
            Assert.Equal(created, new VELVEREN_UserApps(new UserAppReg { InstallLocation = folder }).InstallDate);
            Assert.Equal(File.GetCreationTime(bundle).ToString("yyyy-MM-dd HH:mm:ss"), new VELVEREN_UserApps(new UserAppReg { BundleCachePath = bundle }).InstallDate);
            // With no date, location or bundle, InstallDate is null.
            Assert.Null(new VELVEREN_UserApps(new UserAppReg()).InstallDate);
        }
    }
}
