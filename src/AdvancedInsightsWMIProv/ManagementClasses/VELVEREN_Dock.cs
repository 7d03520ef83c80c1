/*
 * Reports at most one docking station attached to the machine as a WMI instance, built from vendor
 * management data or USB device listings. Enumerate tries sources in a fixed order: Dell Command
 * Monitor, then Dell System Inventory Agent, then HP, then Lenovo Dock Manager, then
 * Win32_PnPEntity USB devices. Every later source still runs its query, but it adds an instance
 * only while the list is empty, so the first source that finds a dock wins. A virtual machine
 * yields an empty list without querying anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using AdvancedInsightsWMIProv.Helper;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    /// <summary>
    /// Published as a WMI class under its .NET class name, with DeviceName as its only key.
    /// </summary>
    [ManagementEntity]
    public class VELVEREN_Dock
    {
        private readonly string key;

        /// <summary>
        /// Binding constructor that WMI uses to rebuild an instance from its DeviceName key value;
        /// Enumerate also uses it to set that key.
        /// </summary>
        [ManagementBind]
        public VELVEREN_Dock([ManagementName("DeviceName")] string key) => this.key = key;

        [ManagementKey]
        public string DeviceName => key;

        /// <summary>
        /// Set only by Enumerate, and each source fills a different subset, so any property not set
        /// stays null; for example, PnPID is set only by the USB searches.
        /// </summary>
        [ManagementProbe]
        public string Firmware { get; set; }

        [ManagementProbe]
        public string Manufacturer { get; set; }

        [ManagementProbe]
        public string SerialNumber { get; set; }

        [ManagementProbe]
        public string PnPID { get; set; }

        [ManagementEnumerator]
        public static System.Collections.IEnumerable Enumerate()
        {
            // Marks where this class's entries begin in the shared log.
            CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_Dock");

            // Returns before FinishLog, so a virtual machine leaves no closing log entry for this
            // class.
            if (ClientChecks.CheckForVM())
                return new List<VELVEREN_Dock>();

            List<VELVEREN_Dock> dock = new List<VELVEREN_Dock>();

            #region dell checks
            try
            {
                using (var managementSearcherDell = new ManagementObjectSearcher(@"root\dcim\sysman", @"SELECT * FROM DCIM_Chassis WHERE CreationClassName = 'DCIM_DockingStation'"))
                {
                    // Takes only the first docking-station chassis; any further matches are
                    // ignored.
                    var deviceDell = managementSearcherDell.Get().Cast<ManagementObject>().FirstOrDefault();
                    // Written whenever the query completes, even if it returns no instance,
                    // because a completed query means the namespace and class exist.
                    CMLogEntryWriter.WriteCMLogEntry("DELL Command Monitor Provider Discovered");

                    if ((deviceDell != null) && (dock.Count == 0))
                    {
                        // A null Name, Tag or Version makes ToString throw; the catch below logs
                        // it and this source adds nothing.
                        dock.Add(new VELVEREN_Dock(deviceDell["Name"].ToString()) { SerialNumber = deviceDell["Tag"].ToString(), Firmware = deviceDell["Version"].ToString(), Manufacturer = "DELL" });
                        deviceDell.Dispose();
                        CMLogEntryWriter.WriteCMLogEntry("Provider Discovered: DELL Command Monitor");
                    }
                }
            }
            catch (Exception ex)
            {
                // Missing-namespace and missing-class errors mean the vendor provider is absent,
                // so they are not logged. The comparison is exact, including the trailing space.
                if ((ex.Message != "Invalid namespace ") && (ex.Message != "Invalid class "))
                {
                    CMLogEntryWriter.WriteCMLogEntry("Dell Command Monitor discovery failed. Error: " + ex.Message + " | Stack Trace: " + ex.StackTrace, "3");
                }
            }

            // The alternate Dell inventory source is queried only when Command Monitor produced
            // nothing.
            if (dock.Count == 0)
            {
                try
                {
                    // Matches firmware entries whose name starts with WD or any entry whose name
                    // mentions Dock; only the first match is used.
                    using (var managementSearcherDellAlt = new ManagementObjectSearcher(@"root\dell\sysinv", @"SELECT * FROM dell_softwareidentity WHERE ElementName LIKE 'WD%Firmware' OR ElementName LIKE '%Dock%'"))
                    {
                        var deviceDell = managementSearcherDellAlt.Get().Cast<ManagementObject>().FirstOrDefault();
                        CMLogEntryWriter.WriteCMLogEntry("Provider Discovered: Dell System Inventory Agent");

                        if ((deviceDell != null) && (dock.Count == 0))
                        {
                            // Version and serial are read with "as string", so a missing value
                            // becomes null instead of throwing. ElementName still goes through
                            // ToString and must be present.
                            dock.Add(new VELVEREN_Dock(deviceDell["ElementName"].ToString()) { Firmware = deviceDell["VersionString"] as string, SerialNumber = deviceDell["SerialNumber"] as string, Manufacturer = "DELL" });
                            deviceDell.Dispose();
                            CMLogEntryWriter.WriteCMLogEntry("Discovery Method: Dell System Inventory Agent");
                        }
                    }
                }
                catch (Exception exDellAlt)
                {
                    if ((exDellAlt.Message != "Invalid namespace ") && (exDellAlt.Message != "Invalid class "))
                    {
                        CMLogEntryWriter.WriteCMLogEntry("Dell System Inventory Agent discovery failed. Error: " + exDellAlt.Message + " | Stack Trace: " + exDellAlt.StackTrace, "3");
                    }
                }
            }
            #endregion

            #region hp checks
            // Runs even when a Dell dock was found, but the Count check keeps the first result.
            try
            {
                using (var managementSearcherhp = new ManagementObjectSearcher(@"ROOT\HP\InstrumentedServices\v1", @"SELECT * FROM HP_DockAccessory"))
                {
                    var deviceHp = managementSearcherhp.Get().Cast<ManagementObject>().FirstOrDefault();
                    CMLogEntryWriter.WriteCMLogEntry("Provider Discovered: HP Dock Accessory WMI Provider");
                    if ((deviceHp != null) && (dock.Count == 0))
                    {
                        dock.Add(new VELVEREN_Dock(deviceHp["ProductName"].ToString()) { SerialNumber = deviceHp["SerialNumber"].ToString(), Firmware = deviceHp["FirmwarePackageVersion"].ToString(), Manufacturer = "HP" });
                        deviceHp.Dispose();
                        CMLogEntryWriter.WriteCMLogEntry("Discovery Method: HP Dock Accessory WMI Provider");
                    }
                }
            }
            catch (Exception ex)
            {
                if ((ex.Message != "Invalid namespace ") && (ex.Message != "Invalid class "))
                {
                    CMLogEntryWriter.WriteCMLogEntry("HP Dock Accessory WMI Provider discovery failed. Error: " + ex.Message + " | Stack Trace: " + ex.StackTrace, "3");
                }
            }
            #endregion

            #region lenovo checks
            try
            {
                // Maps the Lenovo MachineType code to a readable model name for the instance key.
                var dockTableLenovo = new Dictionary<string, string>
                {
                    {"40AV","ThinkPad Thunderbolt 3 Essential Dock" },
                    {"40AN","ThinkPad Thunderbolt 3 Workstation Dock / ThinkPad Thunderbolt 3 Dock Gen 2" },
                    {"40AC","ThinkPad Thunderbolt 3 Dock" },
                    {"40AF","ThinkPad Hybrid USB-C with USB-A Dock" },
                    {"40AS","ThinkPad USB-C Dock Gen 2" },
                    {"40A9","ThinkPad USB-C Dock" },
                    {"40AY","ThinkPad Universal USB-C Dock" },
                    {"40B2","Thinkpad Universal USB-C Smart Dock" },
                    {"40B0","ThinkPad Universal Thunderbolt 4 Dock" },
                    {"40B1","ThinkPad Universal Thunderbolt 4 Smart Dock" },
                    {"40B5","Lenovo USB-C Dock" },
                    {"40B7","ThinkPad Universal USB-C Dock v2" }
                };

                using (var managementSearcherLenovo = new ManagementObjectSearcher(@"ROOT\Lenovo\Dock_Manager", @"SELECT * FROM DockDevice"))
                {
                    var dockLenovo = managementSearcherLenovo.Get().Cast<ManagementObject>().FirstOrDefault();
                    CMLogEntryWriter.WriteCMLogEntry("Provider Discovered: Lenovo Dock Manager");
                    if (dockLenovo != null && dock.Count == 0)
                    {
                        // For an unlisted code, TryGetValue leaves dockName null. The next line
                        // then falls back to the raw code, so "40AV" becomes "ThinkPad Thunderbolt
                        // 3 Essential Dock" while an unknown "40ZZ" stays "40ZZ".
                        dockTableLenovo.TryGetValue(dockLenovo["MachineType"].ToString(), out string dockName);
                        dock.Add(new VELVEREN_Dock(dockName ?? dockLenovo["MachineType"].ToString())
                        {
                            SerialNumber = dockLenovo["SerialNumber"]?.ToString(),
                            Firmware = dockLenovo["FWVersion"]?.ToString(),
                            Manufacturer = "Lenovo"
                        });
                        dockLenovo.Dispose();
                        CMLogEntryWriter.WriteCMLogEntry("Discovery Method: Lenovo Dock Manager");
                    }
                }
            }
            catch (Exception exLenovo)
            {
                // Only the missing-namespace message is suppressed here, so a missing DockDevice
                // class is still logged.
                if (exLenovo.Message != "Invalid namespace ")
                {
                    CMLogEntryWriter.WriteCMLogEntry("Lenovo Dock Manager discovery failed. Error: " + exLenovo.Message + " | Stack Trace: " + exLenovo.StackTrace, "3");
                }
            }
            try
            {
                // With no scope given, this runs in the default WMI namespace and looks only at
                // devices whose PNPClass contains USB.
                using (var managementSearcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE PNPClass LIKE '%USB%'"))
                {
                    var devices = managementSearcher.Get();

                    // Maps USB vendor/product ID prefixes to model names. Keys are lowercase and
                    // matched as prefixes, so the short "pid_305" key matches any product ID
                    // beginning 305.
                    var PNPHashTable = new Dictionary<string, string>{
                        {@"usb\vid_17ef&pid_1019", "ThinkPad OneLink+" },
                        {@"usb\vid_2109&pid_8887", "ThinkPad Thunderbolt 3 Gen 2" },
                        {@"usb\vid_17ef&pid_308d", "ThinkPad Thunderbolt Essential" },
                        {@"usb\vid_17ef&pid_a38f", "ThinkPad USB-C Gen 2" },
                        {@"usb\vid_17ef&pid_a354", "ThinkPad Hybrid USB-C with USB-A" },
                        {@"usb\vid_17ef&pid_3069", "ThinkPad Thunderbolt 3" },
                        {@"usb\vid_17ef&pid_3060", "ThinkPad USB-C" },
                        {@"usb\vid_17ef&pid_1012", "ThinkPad Mechanical Pro" },
                        {@"usb\vid_17ef&pid_1010", "ThinkPad Mechanical Ultra" },
                        {@"usb\vid_17ef&pid_305",  "ThinkPad Mechanical Workstation" }
                    };

                    // Case-insensitive prefix test against every key. For example, DeviceID
                    // "USB\VID_17EF&PID_A38F\..." matches "usb\vid_17ef&pid_a38f".
                    var hardmatch = devices.Cast<ManagementObject>().FirstOrDefault(device =>
                                    PNPHashTable.Keys.Any(key => device["DeviceID"]?.ToString()?.StartsWith(key, StringComparison.OrdinalIgnoreCase) == true));
                    if (hardmatch != null && dock.Count == 0)
                    {
                        // Recovers which key matched by testing whether DeviceID contains the
                        // uppercased key, case-sensitively. For the example above,
                        // "USB\VID_17EF&PID_A38F" is found inside the DeviceID.
                        var match = PNPHashTable.Keys.FirstOrDefault(key => hardmatch["DeviceID"].ToString().Contains(key.ToUpper()));
                        PNPHashTable.TryGetValue(match, out string PNPText);
                        // The model name becomes the key; firmware and serial number stay null for
                        // this source.
                        dock.Add(new VELVEREN_Dock(PNPText) { PnPID = (string)hardmatch["DeviceID"], Manufacturer = "Lenovo" });
                        CMLogEntryWriter.WriteCMLogEntry("Discovery Method: Hard Search");
                    }

                    // Fallback for any USB device whose Name or Caption contains "dock", ignoring
                    // case. When Name is null the comparison evaluates to false, so Caption is
                    // checked instead.
                    var softmatch = devices.Cast<ManagementObject>()
                                                  .FirstOrDefault(device => (device["Name"]?.ToString().IndexOf("dock", StringComparison.OrdinalIgnoreCase) >= 0)
                                                                         || (device["Caption"]?.ToString().IndexOf("dock", StringComparison.OrdinalIgnoreCase) >= 0)
                                                     );

                    if (softmatch != null && dock.Count == 0)
                    {
                        // Uses the device's own Name as the key and leaves Manufacturer unset,
                        // because nothing here identifies the vendor.
                        dock.Add(new VELVEREN_Dock((string)softmatch["Name"]) { PnPID = (string)softmatch["DeviceID"] });
                        CMLogEntryWriter.WriteCMLogEntry("Discovery Method: Soft Search");
                    }
                    devices.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Unlike the vendor probes, every failure here is logged, since this query does
                // not depend on an optional provider.
                CMLogEntryWriter.WriteCMLogEntry("PnP Device Search failed. Error: " + ex.Message + " | Stack Trace: " + ex.StackTrace, "3");
            }
            #endregion

            // Records the result count, which is 0 or 1 because every add is guarded by the
            // empty-list check.
            CMLogEntryWriter.FinishLog(dock.Count);
            return dock;
        }
    }
}
