/*
 * Data record for one monitor's bounds, primary flag and device name, keyed by InstanceName.
 * VELVEREN_Monitors.Enumerate reads a list of these from an XML report and copies the matching
 * record onto each monitor.
 */
using AdvancedInsightsWMIProv.Helper;
using System.Management;
using System.Management.Instrumentation;


namespace AdvancedInsightsWMIProv.ManagementClasses
{
    public class VELVEREN_MonitorBound
    {
        public string InstanceName { get; set; }
        public string BoundBottom { get; set; }

        public string BoundTop { get; set; }

        public string BoundLeft { get; set; }

        public string BoundRight { get; set; }

        public string Primary { get; set; }

        public string BoundX { get; set; }

        public string BoundY { get; set; }

        public string DeviceName { get; set; }
    }
}
