using AdvancedInsightsWMIProv.ManagementClasses;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class BatteriesTests
    {
        private static readonly string Report = Path.Combine(StandInMachine.UserData, "battery-report.xml");

        /// <summary>
        /// Capacities are passed in mWh and written multiplied by 1000, so 50000 is written as
        /// 50000000 and the asserts expect 50000 back.
        /// </summary>
        private static void Battery(StandInMachine machine, string name, string type, int designMWh, int fullMWh)
        {
            machine.Write($"sys/class/power_supply/{name}/type", type);
            machine.Write($"sys/class/power_supply/{name}/manufacturer", "SMP");
            machine.Write($"sys/class/power_supply/{name}/serial_number", name + "-SN");
            machine.Write($"sys/class/power_supply/{name}/technology", "Li-ion");
            machine.Write($"sys/class/power_supply/{name}/model_name", name);
            machine.Write($"sys/class/power_supply/{name}/energy_full_design", (designMWh * 1000L).ToString());
            machine.Write($"sys/class/power_supply/{name}/energy_full", (fullMWh * 1000L).ToString());
        }

        [Fact]
        public void Batteries_job_lists_each_battery_with_its_health()
        {
            StandInMachine machine = new StandInMachine();
            Battery(machine, "BAT0", "Battery", 50000, 45000);
            Battery(machine, "BAT1", "Battery", 50000, 52000);
            // The Mains supply is not a battery and must not be listed, which is why only BAT0 and
            // BAT1 are expected.
            Battery(machine, "AC", "Mains", 0, 0);

            var batteries = VELVEREN_Batteries.Enumerate().Cast<VELVEREN_Batteries>().ToList();

            Assert.Equal(new[] { "BAT0", "BAT1" }, batteries.Select(b => b.BatteryID));
            // Li-ion is expected as LION, and a health of 90 is 45000 over 50000.
            Assert.Equal(("SMP", "BAT0-SN", "LION", "50000", "45000", "90"), (batteries[0].Manufacturer, batteries[0].SerialNumber, batteries[0].Chemistry, batteries[0].DesignCapacity, batteries[0].FullChargeCapacity, batteries[0].Health));
            // 52000 over 50000 is 104, which is clamped to 100.
            Assert.Equal("100", batteries[1].Health);
            Assert.True(File.Exists(Report));
        }

        [Fact]
        public void Batteries_on_a_machine_without_one_lists_none_and_logs_it()
        {
            StandInMachine machine = new StandInMachine();
            File.Delete(Report);

            // Assert.Empty fails on null, so with no power supply present Enumerate must return an
            // empty sequence rather than null.
            Assert.Empty(VELVEREN_Batteries.Enumerate());
            Assert.Contains("Device does not support batteries", machine.Log);
        }

        // Health is full charge over design, rounded, and never above 100.
        [Theory]
        [InlineData(44950, 50000, "90")]
        [InlineData(50001, 50000, "100")]
        public void Health_is_rounded_and_clamped_at_100(int full, int design, string health)
        {
            // 44950 over 50000 is 89.9, which rounds to 90; 50001 over 50000 is just over 100 and
            // stays at 100.
            Assert.Equal(health, new VELVEREN_Batteries(new XMLClass.Battery { FullChargeCapacity = full, DesignCapacity = design }).Health);
        }
    }
}
