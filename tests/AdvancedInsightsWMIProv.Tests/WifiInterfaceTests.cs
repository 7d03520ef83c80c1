/*
 * Checks VELVEREN_WifiInterface against interface text files under wlan/ and Win32_PnPSignedDriver
 * instances. Each file is one interface written as Label=value lines. The driver version is
 * expected from the driver whose DeviceName equals the interface description. The tests cover one
 * interface with a get by key, two interfaces split apart, and none.
 */
using AdvancedInsightsWMIProv.ManagementClasses;
using System.Linq;
using WmicStandIn;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class WifiInterfaceTests
    {
        /// <summary>
        /// Writes one file per interface, named after it. Only Name, Description and the GUID,
        /// which is built from the name, vary between interfaces.
        /// </summary>
        private static void Interface(StandInMachine machine, string name, string description)
        {
            machine.Write("wlan/" + name, $"Name={name}\nDescription={description}\nGUID={name}-guid\nPhysical address=a4:b1:c1:22:33:44\nState=connected\nSSID=Contoso\nBSSID=f0:9f:c2:11:22:33\nRadio type=802.11ax\nAuthentication=WPA2-Personal\nCipher=CCMP\nConnection mode=Auto Connect\nBand=5 GHz\nChannel=44\nSignal=92%\n");
        }

        [Fact]
        public void Wifi_job_lists_the_interface_with_its_driver_version()
        {
            // A quote and a backslash in the description must survive the WQL escaping.
            string description = @"Contoso 'Fast' Wi-Fi\AX";
            // Two drivers are added, and only the second one's DeviceName matches the description.
            StandInMachine machine = new StandInMachine()
                .Wmi(@"root\cimv2", "Win32_PnPSignedDriver", new { DeviceName = "Other", DriverVersion = "1.0" })
                .Wmi(@"root\cimv2", "Win32_PnPSignedDriver", new { DeviceName = description, DriverVersion = "22.250.1.2" });
            Interface(machine, "Wi-Fi", description);

            // Assert.Single fails unless exactly one interface is listed.
            VELVEREN_WifiInterface wifi = Assert.Single(VELVEREN_WifiInterface.Enumerate().Cast<VELVEREN_WifiInterface>());

            Assert.Equal(("Wi-Fi-guid", description, "a4:b1:c1:22:33:44", "connected", "Contoso", "802.11ax"), (wifi.GUID, wifi.Description, wifi.PhysicalAddress, wifi.State, wifi.SSID, wifi.RadioType));
            Assert.Equal(("WPA2-Personal", "CCMP", "Auto Connect", "5 GHz", "44", "92%"), (wifi.Authentication, wifi.Cipher, wifi.ConnectionMode, wifi.Band, wifi.Channel, wifi.Signal));
            Assert.Equal("22.250.1.2", wifi.DriverVersion);
            // A get by key finds the interface by its GUID.
            Assert.Equal(description, ((VELVEREN_WifiInterface)Program.Bind(typeof(VELVEREN_WifiInterface), "Wi-Fi-guid")).Description);
        }

        // Several interfaces are split on the Name label; the header block before the first has no
        // known label and is dropped.
        [Fact]
        public void Several_interfaces_are_split_and_the_header_dropped()
        {
            // A null instance only adds the class with no instances, so no driver matches and
            // DriverVersion stays null.
            StandInMachine machine = new StandInMachine().Wmi(@"root\cimv2", "Win32_PnPSignedDriver", null);
            Interface(machine, "Wi-Fi", "Adapter A");
            Interface(machine, "Wi-Fi 2", "Adapter B");

            var interfaces = VELVEREN_WifiInterface.Enumerate().Cast<VELVEREN_WifiInterface>().ToList();

            Assert.Equal(new[] { "Wi-Fi-guid", "Wi-Fi 2-guid" }, interfaces.Select(i => i.GUID));
            Assert.Equal(new[] { "Adapter A", "Adapter B" }, interfaces.Select(i => i.Description));
            Assert.Null(interfaces[1].DriverVersion);
        }

        [Fact]
        public void No_interface_lists_nothing()
        {
            // No wlan files are written, so enumeration should yield nothing.
            new StandInMachine();

            Assert.Empty(VELVEREN_WifiInterface.Enumerate());
        }
    }
}
