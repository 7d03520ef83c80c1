using AdvancedInsightsWMIProv.Helper;
using AdvancedInsightsWMIProv.ManagementClasses;
using Microsoft.Win32;
using System.Collections;
using System.IO;
using System.Linq;
using WmiProviderExtensions;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class InstallerAndDockTests
    {
        private const string Classes = @"SOFTWARE\Microsoft\WBEM\StandIn\Classes";

        [Fact]
        public void Install_registers_every_management_class_and_uninstall_removes_them()
        {
            // Install is given an empty state Hashtable, and the registration is expected under
            // the Classes key, one subkey per class, holding its namespace and assembly path.
            new VELVERENManagementInstaller().Install(new Hashtable());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Classes + @"\VELVEREN_Dock"))
            {
                Assert.Equal(@"root\cimv2", key.GetValue("Namespace"));
                Assert.Equal(typeof(VELVEREN_Dock).Assembly.Location, key.GetValue("Assembly"));
            }
            // Ten subkeys with the velveren_ prefix, compared without regard to case, is the
            // number of classes the installer is expected to register.
            Assert.Equal(10, Registry.LocalMachine.OpenSubKey(Classes).GetSubKeyNames().Count(name => name.StartsWith("velveren_", System.StringComparison.OrdinalIgnoreCase)));

            new VELVERENManagementInstaller().Uninstall(new Hashtable());
            Assert.Null(Registry.LocalMachine.OpenSubKey(Classes + @"\VELVEREN_Dock"));
        }

        [Fact]
        public void Dock_job_lists_the_dock_and_logs_its_section()
        {
            // The machine-type code 40AS is expected to map to a model name. The PnP class is
            // given null, which these tests use for a class with no instances, so no PnP device
            // competes.
            StandInMachine machine = new StandInMachine()
                .Wmi(@"root\Lenovo\Dock_Manager", "DockDevice", new { MachineType = "40AS", SerialNumber = "ZVF0C123", FWVersion = "1.54" })
                .Wmi(@"root\cimv2", "Win32_PnPEntity", null);

            VELVEREN_Dock dock = Assert.Single(VELVEREN_Dock.Enumerate().Cast<VELVEREN_Dock>());

            Assert.Equal(("ThinkPad USB-C Dock Gen 2", "ZVF0C123", "1.54", "Lenovo"), (dock.DeviceName, dock.SerialNumber, dock.Firmware, dock.Manufacturer));
            Assert.Contains("****************************** VELVEREN_Dock", machine.Log);
            Assert.Contains("Discovery Method: Lenovo Dock Manager", machine.Log);
            Assert.Contains("Instances Enumerated: 1", machine.Log);
            // An absent maker namespace is expected and stays out of the error log.
            Assert.DoesNotContain("type=\"3\"", machine.Log);
        }

        // Each row names the sources present; the first in priority order gives the dock.
        [Theory]
        [InlineData("dell hp lenovo pnp", "WD19 Dock")]
        [InlineData("dellagent hp", "WD19TB Firmware")]
        [InlineData("hp lenovo pnp", "HP USB-C Dock G5")]
        [InlineData("unlisted pnp", "40ZZ")]
        [InlineData("pnp", "ThinkPad USB-C Gen 2")]
        [InlineData("softpnp", "Generic USB Dock Hub")]
        public void Dock_sources_are_taken_in_priority_order(string sources, string expected)
        {
            // The root hub is present in every row and is never expected to be chosen.
            StandInMachine machine = new StandInMachine().Wmi(@"root\cimv2", "Win32_PnPEntity", new { DeviceID = @"USB\ROOT_HUB30\4&1", Name = "USB Root Hub", PNPClass = "USB" });
            // The trailing space keeps "dellagent" from also adding the chassis source.
            if (sources.Contains("dell "))
            {
                machine.Wmi(@"root\dcim\sysman", "DCIM_Chassis", new { CreationClassName = "DCIM_DockingStation", Name = "WD19 Dock", Tag = "7XK2", Version = "01.00.14" });
            }
            if (sources.Contains("dellagent"))
            {
                // The BIOS entry comes first, and the row "dellagent hp" expects the firmware
                // element, so the BIOS entry must be passed over.
                machine.Wmi(@"root\dell\sysinv", "dell_softwareidentity", new { ElementName = "BIOS", VersionString = "1.2" })
                    .Wmi(@"root\dell\sysinv", "dell_softwareidentity", new { ElementName = "WD19TB Firmware", VersionString = "01.00.14" });
            }
            if (sources.Contains("hp"))
            {
                machine.Wmi(@"ROOT\HP\InstrumentedServices\v1", "HP_DockAccessory", new { ProductName = "HP USB-C Dock G5", SerialNumber = "5CG1", FirmwarePackageVersion = "1.0.18" });
            }
            if (sources.Contains("lenovo") || sources.Contains("unlisted"))
            {
                // The unlisted machine type 40ZZ has no model name, so its row expects the raw
                // code, which still ranks ahead of PnP.
                machine.Wmi(@"root\Lenovo\Dock_Manager", "DockDevice", new { MachineType = sources.Contains("unlisted") ? "40ZZ" : "40AS", SerialNumber = "Z1", FWVersion = "1" });
            }
            if (sources.Contains("pnp"))
            {
                machine.Wmi(@"root\cimv2", "Win32_PnPEntity", new { DeviceID = @"USB\VID_0BDA&PID_8153\1", Name = "Generic USB Dock Hub", Caption = "Hub", PNPClass = "USB" });
            }
            // Only rows where pnp stands as its own word add the audio device, whose IDs are
            // expected to map to a model name that beats the generic hub. The row softpnp adds
            // just the hub, so the name falls back to it.
            if (sources.Contains(" pnp") || sources == "pnp")
            {
                machine.Wmi(@"root\cimv2", "Win32_PnPEntity", new { DeviceID = @"USB\VID_17EF&PID_A38F\5&2C9D", Name = "USB Audio", Caption = "USB Audio", PNPClass = "USB" });
            }

            // Assert.Single requires one dock even when several sources are present.
            Assert.Equal(expected, Assert.Single(VELVEREN_Dock.Enumerate().Cast<VELVEREN_Dock>()).DeviceName);
        }

        [Fact]
        public void Dock_on_a_virtual_machine_lists_nothing()
        {
            // Only leaves just this computer-system instance, and a virtual model must make
            // Enumerate return an empty sequence rather than null.
            new StandInMachine().Only(@"root\cimv2", "Win32_ComputerSystem", new { Model = "VMware7,1", DomainRole = (ushort)1 });

            Assert.Empty(VELVEREN_Dock.Enumerate());
        }

        [Fact]
        public void Log_rolls_over_past_5MB_and_zero_instances_log_a_warning()
        {
            StandInMachine machine = new StandInMachine();
            // One byte over 5 MB is the smallest size that must trigger the rollover.
            File.WriteAllText(StandInMachine.LogFile, new string('x', 5 * 1024 * 1024 + 1));

            CMLogEntryWriter.FinishLog(0);

            // The old log is expected to be renamed to .lo_ intact, and the new log to begin with
            // the zero-count entry at type 2, the warning severity.
            Assert.Equal(5 * 1024 * 1024 + 1, new FileInfo(Path.ChangeExtension(StandInMachine.LogFile, ".lo_")).Length);
            Assert.StartsWith("<![LOG[Instances Enumerated: 0]LOG]!>", machine.Log);
            Assert.Contains("type=\"2\"", machine.Log.Split('\n')[0]);
        }
    }
}
