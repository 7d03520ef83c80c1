using AdvancedInsightsWMIProv.ManagementClasses;
using System.Linq;
using WmicStandIn;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class DisksTests
    {
        private const string Storage = @"root\Microsoft\Windows\Storage";

        private static StandInMachine Machine()
        {
            // Disk 0 uses codes that have text, while disk 1 uses unlisted ones (HealthStatus 9,
            // OperationalStatus 99, MediaType 7). Disk 1's counter also leaves out Wear and
            // ReadErrorsTotal.
            return new StandInMachine()
                .Wmi(Storage, "MSFT_PhysicalDisk", new { DeviceId = "0", HealthStatus = (ushort)0, OperationalStatus = new ushort[] { 2, 53264 }, MediaType = (ushort)4, BusType = (ushort)17, SerialNumber = "S1", Model = "NVMe 1", Manufacturer = "Samsung" })
                .Wmi(Storage, "MSFT_PhysicalDisk", new { DeviceId = "1", HealthStatus = (ushort)9, OperationalStatus = new ushort[] { 2, 99 }, MediaType = (ushort)7, BusType = (ushort)11, SerialNumber = "S2", Model = "HDD 1", Manufacturer = "Seagate" })
                .Wmi(Storage, "MSFT_StorageReliabilityCounter", new { DeviceId = "0", Temperature = (ushort)38, Wear = (byte)2, PowerOnHours = 1874u, ReadErrorsTotal = 0ul })
                .Wmi(Storage, "MSFT_StorageReliabilityCounter", new { DeviceId = "1", Temperature = (ushort)41, PowerOnHours = 16230u });
        }

        [Fact]
        public void Disks_job_lists_each_disk_with_its_statuses_and_counters()
        {
            StandInMachine machine = Machine();

            var disks = VELVEREN_Disks.Enumerate().Cast<VELVEREN_Disks>().ToList();

            // DeviceID is expected as the physical-drive path built from DeviceId 0, and
            // OperationalStatus {2, 53264} becomes the two texts joined by a dot; with {2, 99} the
            // second text is empty, giving "OK.".
            Assert.Equal((@"\\.\PHYSICALDRIVE0", "Healthy", "OK.Online", "SSD", "NVMe", "S1", "NVMe 1", "Samsung"), (disks[0].DeviceID, disks[0].HealthStatus, disks[0].OperationalStatus, disks[0].MediaType, disks[0].BusType, disks[0].SerialNumber, disks[0].Model, disks[0].Manufacturer));
            Assert.Equal(("38", "2", "1874", "0"), (disks[0].Temperature, disks[0].Wear, disks[0].PowerOnHours, disks[0].ReadErrorsTotal));
            // Unlisted codes give empty values; a counter the disk does not report is null.
            Assert.Equal((null, "OK.", null, "Serial ATA (SATA)"), (disks[1].HealthStatus, disks[1].OperationalStatus, disks[1].MediaType, disks[1].BusType));
            Assert.Equal(("41", null), (disks[1].Temperature, disks[1].Wear));
            Assert.Contains("PS: SUCCESS", machine.Log);
            // A get by key gives the disk as Enumerate builds it, counters included.
            VELVEREN_Disks bound = (VELVEREN_Disks)Program.Bind(typeof(VELVEREN_Disks), @"\\.\PHYSICALDRIVE1");
            Assert.Equal(("HDD 1", "41"), (bound.Model, bound.Temperature));
        }

        [Fact]
        public void Disks_log_the_errors_PowerShell_reports()
        {
            // DeviceId 2 has no MSFT_StorageReliabilityCounter instance, so the counter lookup
            // fails for it while disks 0 and 1 still get theirs.
            StandInMachine machine = Machine().Wmi(Storage, "MSFT_PhysicalDisk", new { DeviceId = "2", HealthStatus = (ushort)0, OperationalStatus = new ushort[] { 2 }, MediaType = (ushort)3, BusType = (ushort)11 });

            var disks = VELVEREN_Disks.Enumerate().Cast<VELVEREN_Disks>().ToList();

            // The disk with no counter is still listed, its counters empty.
            Assert.Equal((@"\\.\PHYSICALDRIVE2", null), (disks[2].DeviceID, disks[2].Temperature));
            // The log is expected to hold both the overall failure line and the per-disk message
            // that names the missing DeviceId.
            Assert.Contains("PS: ERRORS OCCURED", machine.Log);
            Assert.Contains("No MSFT_StorageReliabilityCounter objects found with property 'DeviceId' equal to '2'", machine.Log);
        }
    }
}
