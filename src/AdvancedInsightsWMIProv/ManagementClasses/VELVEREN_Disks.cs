/*
 * Exposes each physical disk as a WMI instance by combining an MSFT_PhysicalDisk object from
 * root\Microsoft\Windows\Storage with reliability counters from the PowerShell pipeline
 * Get-PhysicalDisk | Get-StorageReliabilityCounter. Enumerate runs the pipeline first, then
 * queries the disks and pairs each one with the counter whose DeviceId matches, copying that
 * counter's values into settable string properties. The status, media and bus properties read the
 * wrapped disk object on every access and turn its numeric codes into text through fixed lookup
 * tables. GetInstance reuses Enumerate and picks an instance by its prefixed DeviceID, so each
 * single get repeats the whole query and pipeline.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Management.Instrumentation;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    /// <summary>
    /// In this file instances are built only in Enumerate, where an object initializer fills the
    /// counter properties. The constructor sets only the wrapped disk.
    /// </summary>
    [ManagementEntity()]
    public class VELVEREN_Disks
    {
        /// <summary>
        /// The MSFT_PhysicalDisk object is kept and queried again by the read-only properties each
        /// time they are read, so it has to stay usable for the instance's lifetime.
        /// </summary>
        public VELVEREN_Disks([ManagementName("DeviceID")] ManagementObject key)
        {
            disk = key;
        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that disk, counters included, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_Disks GetInstance([ManagementName("DeviceID")] string deviceID)
        {
            // Each call runs the full enumeration, pipeline and disk query included, before the
            // key is compared.
            return Helper.ManagementKeys.Find<VELVEREN_Disks>(Enumerate(), instance => instance.DeviceID, deviceID);
        }

        // Regular properties

        readonly ManagementObject disk;

        /// <summary>
        /// The key puts the device path prefix in front of the raw DeviceId, so disk "0" becomes
        /// "\\.\PHYSICALDRIVE0". GetInstance compares against this full form, while Enumerate
        /// matches counters on the raw DeviceId.
        /// </summary>
        [ManagementKey]
        public string DeviceID { get => "\\\\.\\PHYSICALDRIVE" + (string)disk.GetPropertyValue("DeviceId"); }

        [ManagementProbe]
        public string HealthStatus
        {
            get
            {
                // A code missing from this table leaves TryGetValue's out value null, so the
                // property returns null. For example, code 1 reads "Warning" and code 3 reads
                // null.
                Dictionary<string, string> HealthStatusValues = new()
                {
                    { "0", "Healthy" },
                    { "1", "Warning" },
                    { "2", "Unhealthy" },
                    { "5", "Unknown" }
                };

                // The value is turned into a string before the lookup because the table keys are
                // strings.
                HealthStatusValues.TryGetValue(disk.GetPropertyValue("HealthStatus").ToString(), out string healthStatus);
                return healthStatus;
            }
        }

        [ManagementProbe]
        public string OperationalStatus
        {
            get
            {
                Dictionary<string, string> OperationalStatusValues = new()
                {
                    { "1", "Other" },
                    { "2", "OK" },
                    { "3", "Degraded" },
                    { "4", "Stressed" },
                    { "5", "Predictive Failure" },
                    { "6", "Error" },
                    { "7", "Non-Recoverable Error" },
                    { "8", "Starting" },
                    { "9", "Stopping" },
                    { "10", "Stopped" },
                    { "11", "InService" },
                    { "12", "No Contact" },
                    { "13", "Lost Communication" },
                    { "14", "Aborted" },
                    { "15", "Dormant" },
                    { "16", "Supporting Entity in Error" },
                    { "17", "Completed" },
                    { "18", "Power Mode" },
                    { "19", "Relocating" },

                    { "53264", "Online" },
                    { "53265", "Not Ready" },
                    { "53266", "No Media" },
                    { "53267", "Offline" },
                    { "53268", "Failed" },
                    { "53252", "Failed Media" },
                    { "53253", "Split" },
                    { "53254", "Stale Metadata" },
                    { "53255", "IO Error" },
                    { "53256", "Unrecognized Metadata" },
                    { "53269", "Removing From Pool" },
                    { "53270", "In Maintenance Mode" },
                    { "53271", "Updating Firmware" },
                    { "53272", "Device Hardware Error" },
                    { "53273", "Not Usable" },
                    { "53274", "Transient Error" },
                    { "53276", "Starting Maintenance Mode" },
                    { "53277", "Stopping Maintenance Mode" },
                    { "53285", "Threshold Exceeded" },
                    { "53286", "Abnormal Latency" },
                };

                // A disk can report several status codes at once, so each code is translated on
                // its own and the results are joined.
                ushort[] statuses = (ushort[])disk.GetPropertyValue("OperationalStatus");

                List<string> result = new List<string>();

                foreach(ushort status in statuses)
                {
                    // An unknown code yields null, and string.Join writes null as an empty string.
                    // So codes 2 and 53264 give "OK.Online", and codes 2 and 99 give "OK.".
                    OperationalStatusValues.TryGetValue(status.ToString(), out string operationalStatus);
                    result.Add(operationalStatus);
                }

                // An empty status array gives an empty string.
                return string.Join(".", result);
            }
        }

        [ManagementProbe]
        public string MediaType
        {
            get
            {
                // Same lookup pattern: MediaType 4 reads "SSD", and any code outside the four
                // listed returns null.
                Dictionary<string, string> MediaTypeValues = new()
                {
                    { "0", "Unspecified" },
                    { "3", "HDD" },
                    { "4", "SSD" },
                    { "5", "SCM" }
                };
                MediaTypeValues.TryGetValue(disk.GetPropertyValue("MediaType").ToString(), out string mediaType);
                return mediaType;
            }
        }

        [ManagementProbe]
        public string SerialNumber { get => (string)disk.GetPropertyValue("SerialNumber"); }

        [ManagementProbe]
        public string Model { get => (string)disk.GetPropertyValue("Model"); }

        [ManagementProbe]
        public string Manufacturer { get => (string)disk.GetPropertyValue("Manufacturer"); }

        [ManagementProbe]
        public string BusType
        {
            get
            {
                // Bus codes map the same way, for example 17 to "NVMe" and 11 to "Serial ATA
                // (SATA)". Unlisted codes return null.
                Dictionary<string, string> BusTypeValues = new()
                {
                    { "0", "Unknown" },
                    { "1", "SCSI" },
                    { "2", "ATAPI" },
                    { "3", "ATA" },
                    { "4", "IEEE 1394" },
                    { "5", "SSA" },
                    { "6", "Fibre Channel" },
                    { "7", "USB" },
                    { "8", "RAID" },
                    { "9", "iSCSI" },
                    { "10", "Serial Attached SCSI (SAS)" },
                    { "11", "Serial ATA (SATA)" },
                    { "12", "Secure Digital (SD)" },
                    { "13", "Multimedia Card (MMC)" },
                    { "14", "MAX" },
                    { "15", "File Backed Virtual" },
                    { "16", "Storage Spaces" },
                    { "17", "NVMe" },
                    { "18", "Microsoft Reserved" }
                };

                BusTypeValues.TryGetValue(disk.GetPropertyValue("BusType").ToString(), out string busType);
                return busType;
            }
        }

        /// <summary>
        /// This property and the counter properties after it hold text copied from the matching
        /// reliability counter in Enumerate. They stay null when no counter matched the disk or the
        /// counter had no such property.
        /// </summary>
        [ManagementProbe]
        public string Temperature { get; set; }

        [ManagementProbe]
        public string TemperatureMax { get; set; }

        [ManagementProbe]
        public string WriteErrorsTotal { get; set; }

        [ManagementProbe]
        public string ReadErrorsTotal { get; set; }

        [ManagementProbe]
        public string Wear { get; set; }

        [ManagementProbe]
        public string PowerOnHours { get; set; }

        [ManagementProbe]
        public string FlushLatencyMax { get; set; }

        [ManagementProbe]
        public string ReadLatencyMax { get; set; }

        [ManagementProbe]
        public string WriteLatencyMax { get; set; }

        [ManagementEnumerator()]
        public static System.Collections.IEnumerable Enumerate()
        {
            // The list is returned even if the work below fails partway, so callers still get the
            // disks added before the failure.
            List<VELVEREN_Disks> Disks = new List<VELVEREN_Disks>();
            // On a virtual machine nothing is logged, and the method returns the empty list.
            if (Helper.ClientChecks.CheckForVM())
            {
                return Disks;
            }
            try
            {
                Helper.CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_Disks", "1");

                // All counters are collected before the disk query so that each disk can then be
                // matched against them in memory.
                List<PSObject> counters = new List<PSObject>();

                using (PowerShell ps = PowerShell.Create())
                {
                    // Calling AddCommand twice builds one pipeline rather than two commands: the
                    // disks from Get-PhysicalDisk are piped into Get-StorageReliabilityCounter,
                    // which yields counter objects carrying a DeviceId.
                    ps.AddCommand("Get-PhysicalDisk").AddCommand("Get-StorageReliabilityCounter");
                    // The results are kept even when the pipeline reported errors, so disks whose
                    // counters were read still get their values.
                    counters.AddRange(ps.Invoke());

                    // HadErrors reports non-terminating errors, which Invoke does not throw. Each
                    // error is logged with level "3", and enumeration then goes on with whatever
                    // counters came back.
                    if (ps.HadErrors)
                    {
                        Helper.CMLogEntryWriter.WriteCMLogEntry("PS: ERRORS OCCURED", "3");
                        foreach (ErrorRecord error in ps.Streams.Error)
                        {
                            Helper.CMLogEntryWriter.WriteCMLogEntry($"{error}", "3");
                        }
                    }
                    else
                    {
                        Helper.CMLogEntryWriter.WriteCMLogEntry("PS: SUCCESS", "1");
                    }
                }

                // Each MSFT_PhysicalDisk object from the local storage namespace becomes exactly
                // one instance, whether or not a counter matches it.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Find returns null when no counter carries this DeviceId. The disk is then
                        // listed with its counters left null.
                        PSObject counter = counters.Find(candidate => candidate.Properties["DeviceId"].Value.ToString() == (string)obj.GetPropertyValue("DeviceId"));
                        // Each counter value is converted with ToString, so a temperature of 35
                        // arrives as "35". The null-conditional chain turns a missing counter,
                        // property or value into null instead of throwing.
                        Disks.Add(new VELVEREN_Disks(obj) { FlushLatencyMax = counter?.Properties["FlushLatencyMax"]?.Value?.ToString(), PowerOnHours = counter?.Properties["PowerOnHours"]?.Value?.ToString(), ReadErrorsTotal = counter?.Properties["ReadErrorsTotal"]?.Value?.ToString(), ReadLatencyMax = counter?.Properties["ReadLatencyMax"]?.Value?.ToString(), Temperature = counter?.Properties["Temperature"]?.Value?.ToString(), TemperatureMax = counter?.Properties["TemperatureMax"]?.Value?.ToString(), Wear = counter?.Properties["Wear"]?.Value?.ToString(), WriteErrorsTotal = counter?.Properties["WriteErrorsTotal"]?.Value?.ToString(), WriteLatencyMax = counter?.Properties["WriteLatencyMax"]?.Value?.ToString(), });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the enumeration early. It is logged with its message and
                // stack trace, and the list built so far is still returned below.
                Helper.CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }

            // FinishLog receives the number of disks produced. The virtual machine path returns
            // before reaching this call.
            Helper.CMLogEntryWriter.FinishLog(Disks.Count);

            return Disks;
        }
    }
}
