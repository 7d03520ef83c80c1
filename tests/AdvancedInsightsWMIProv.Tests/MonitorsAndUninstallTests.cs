/*
 * Seeds the four monitor WMI classes for each display and checks the monitors class's joins by
 * InstanceName, its decoding and lookups, and the screen bounds it takes from the logged-on user's
 * session report. The last test drives an uninstall through that same session. LoggedOn supplies
 * an explorer.exe process owned by NETWORK SERVICE, whose well-known SID S-1-5-20 the uninstall
 * test uses for its profile and registry hive. Tests that change the UserData folder or the bounds
 * report reset them themselves.
 */
using AdvancedInsightsWMIProv.ManagementClasses;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class MonitorsAndUninstallTests
    {
        private static readonly string BoundsReport = Path.Combine(StandInMachine.UserData, "VELVEREN_MonitorBound.xml");

        /// <summary>
        /// WMIMonitorID stores strings as arrays of character codes padded with zeros, so "T24i"
        /// becomes 84,50,52,105,0,0,0, and the class must drop the padding.
        /// </summary>
        private static ushort[] Ascii(string text) => text.Select(c => (ushort)c).Concat(new ushort[3]).ToArray();

        private static StandInMachine LoggedOn(StandInMachine machine)
        {
            return machine.Wmi(@"root\cimv2", "Win32_Process", new { Name = "explorer.exe", User = "NETWORK SERVICE", Domain = "NT AUTHORITY" });
        }

        /// <summary>
        /// width and height are the maximum image size in cm, and connection is the
        /// VideoOutputTechnology code.
        /// </summary>
        private static void Monitor(StandInMachine machine, string instance, string maker, string name, ushort year, byte width, byte height, uint connection)
        {
            machine.Wmi(@"root\WMI", "WMIMonitorID", new { InstanceName = instance, ManufacturerName = Ascii(maker), UserFriendlyName = Ascii(name), SerialNumberID = Ascii("SN-" + maker), YearOfManufacture = year })
                .Wmi(@"root\WMI", "WmiMonitorListedSupportedSourceModes", new { InstanceName = instance, MonitorSourceModes = new object[] { new { HorizontalActivePixels = (ushort)2560, VerticalActivePixels = (ushort)1080 }, new { HorizontalActivePixels = (ushort)1920, VerticalActivePixels = (ushort)1200 } } })
                .Wmi(@"root\WMI", "WmiMonitorBasicDisplayParams", new { InstanceName = instance, MaxHorizontalImageSize = width, MaxVerticalImageSize = height })
                .Wmi(@"root\WMI", "WmiMonitorConnectionParams", new { InstanceName = instance, VideoOutputTechnology = connection });
        }

        private static StandInMachine Monitors(StandInMachine machine)
        {
            Monitor(machine, @"DISPLAY\DELA0C1\1_0", "DEL", "DELL U2720Q", 2021, 60, 34, 10);
            // The name "0", the unknown maker code and the year 2099 are each expected to give
            // null, and 2147483648 (0x80000000) is the internal-display code.
            Monitor(machine, @"DISPLAY\XYZ0001\2_0", "XYZ", "0", 2099, 53, 30, 2147483648);
            // Code 99 is unlisted, so this monitor's ConnectionType is expected to be null.
            Monitor(machine, @"DISPLAY\LEN61A9\3_0", "LEN", "T24i", 2022, 53, 30, 99);
            return machine;
        }

        [Fact]
        public void Monitors_job_lists_each_monitor_with_the_bounds_from_the_user_session()
        {
            // Deleting the report first means any bounds asserted below must have come from the
            // session run during Enumerate.
            File.Delete(BoundsReport);
            StandInMachine machine = Monitors(LoggedOn(new StandInMachine()));
            // A fourth monitor lists no source modes.
            machine.Wmi(@"root\WMI", "WMIMonitorID", new { InstanceName = @"DISPLAY\ABC0002\4_0", ManufacturerName = Ascii("ABC"), UserFriendlyName = Ascii("P1"), SerialNumberID = Ascii("1"), YearOfManufacture = (ushort)2020 });

            var monitors = VELVEREN_Monitors.Enumerate().Cast<VELVEREN_Monitors>().ToList();

            // The inch size is the diagonal of 60 by 34 cm: sqrt(3600 + 1156) is 68.96 cm, and
            // dividing by 2.54 gives 27.15, shown as 27.2.
            Assert.Equal(("DELL U2720Q", "SN-DEL", "Dell", "2021", "60", "34", "27.2", "DisplayPort (external)"), (monitors[0].Model, monitors[0].SerialNumber, monitors[0].Manufacturer, monitors[0].ManufactureYear, monitors[0].CMWidth, monitors[0].CMHeight, monitors[0].InchSize, monitors[0].ConnectionType));
            // The largest resolution each way, though from different modes.
            Assert.Equal(("2560", "1200"), (monitors[0].ResolutionHorizontal, monitors[0].ResolutionVertical));
            // "0" is no name; unknown makers and connections and years to come give nothing.
            Assert.Equal((null, null, null, "Internal Display"), (monitors[1].Model, monitors[1].Manufacturer, monitors[1].ManufactureYear, monitors[1].ConnectionType));
            Assert.Null(monitors[2].ConnectionType);
            // The session's screens, joined by instance name; the third monitor has no screen.
            Assert.Equal(("True", "1920", "1080", "Display 0"), (monitors[0].Primary, monitors[0].BoundRight, monitors[0].BoundBottom, monitors[0].DeviceName));
            Assert.Equal(("False", "1280"), (monitors[1].Primary, monitors[1].BoundRight));
            Assert.Null(monitors[2].BoundRight);
            Assert.Equal(("P1", null, null), (monitors[3].Model, monitors[3].ResolutionHorizontal, monitors[3].ResolutionVertical));
        }

        [Fact]
        public void Monitors_with_nobody_logged_on_are_listed_without_bounds()
        {
            // No session has made the UserData folder either.
            Directory.Delete(StandInMachine.UserData, true);
            // Passing null for Win32_Process leaves no explorer.exe, so no session can be found.
            StandInMachine machine = Monitors(new StandInMachine().Wmi(@"root\cimv2", "Win32_Process", null));

            var monitors = VELVEREN_Monitors.Enumerate().Cast<VELVEREN_Monitors>().ToList();
            // The folder is recreated for the other tests once Enumerate has run without it.
            Directory.CreateDirectory(StandInMachine.UserData);

            Assert.Equal(3, monitors.Count);
            Assert.All(monitors, m => Assert.Null(m.BoundRight));
        }

        [Fact]
        public void Uninstall_runs_the_quiet_uninstall_in_the_session_of_the_logged_on_user()
        {
            // The profile's LocalPath points nowhere, so only the registry hive under its SID
            // holds the uninstall entry.
            StandInMachine machine = LoggedOn(new StandInMachine()).Wmi(@"root\cimv2", "Win32_UserProfile", new { SID = "S-1-5-20", LocalPath = "/nonexistent", Special = false });
            string marker = Path.Combine(machine.Root, "uninstalled");
            using (RegistryKey key = Registry.Users.CreateSubKey(@"S-1-5-20\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\tool"))
            {
                key.SetValue("InstallLocation", "/opt/tool");
                key.SetValue("UninstallString", "false");
                // Run as a command, the plain UninstallString "false" would write nothing, so a
                // marker holding "quiet" shows that the quiet string ran with the marker path
                // after its redirect.
                key.SetValue("QuietUninstallString", "echo quiet >");
            }

            // A location that matches no InstallLocation must run nothing and leave the marker
            // absent.
            VELVEREN_UserApps.Uninstall("/opt/unknown", marker);
            Assert.False(File.Exists(marker));

            VELVEREN_UserApps.Uninstall("/opt/tool", marker);
            Assert.Equal("quiet", File.ReadAllText(marker).Trim());
        }
    }
}
