/*
 * Publishes each battery on the machine as a WMI instance. Enumerate runs powercfg to write a
 * battery report as XML into the user data path, deserializes it into the BatteryReport classes
 * and wraps each Battery element in one instance. The properties read straight from that wrapped
 * Battery, turning capacities into text and deriving Health from them. GetInstance runs the whole
 * enumeration again and picks the match by BatteryID, so outside a virtual machine every get
 * starts powercfg anew.
 */
using AdvancedInsightsWMIProv.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management.Instrumentation;
using System.Xml.Serialization;
using XMLClass;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    [ManagementEntity]
    public class VELVEREN_Batteries
    {
        private readonly Battery battery;


        /// <summary>
        /// Wraps one parsed Battery; Enumerate builds one per Battery element of the report.
        /// </summary>
        public VELVEREN_Batteries
        (
            [ManagementName("BatteryID")] XMLClass.Battery batt
        )
        {
            battery = batt;
        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that BatteryID, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_Batteries GetInstance([ManagementName("BatteryID")] string batteryID)
        {
            return Helper.ManagementKeys.Find<VELVEREN_Batteries>(Enumerate(), instance => instance.BatteryID, batteryID);
        }

        [ManagementKey]
        public string BatteryID 
        {
            get
            {
                // The report's Id is the WMI key, so GetInstance matches against this value.
                return battery.Id;
            }
        }

        [ManagementProbe]
        public string Manufacturer
        {
            get
            {
                return battery.Manufacturer;
            }
        }

        [ManagementProbe]
        public string ManufactureDate
        {
            get
            {
                return battery.ManufactureDate;
            }
        }

        [ManagementProbe]
        public string SerialNumber
        {
            get
            {
                return battery.SerialNumber;
            }
        }

        [ManagementProbe]
        public string Chemistry
        {
            get
            {
                return battery.Chemistry;
            }
        }

        [ManagementProbe]
        public string FullChargeCapacity
        {
            get
            {
                return battery.FullChargeCapacity.ToString();
            }
        }

        [ManagementProbe]
        public string DesignCapacity
        {
            get
            {
                return battery.DesignCapacity.ToString();
            }
        }

        [ManagementProbe]
        public string Health
        {
            get
            {
                // Both capacities are ints, so the conversion is exact, and dividing as double
                // keeps the fraction.
                double fullChargeCapacity = Convert.ToDouble(battery.FullChargeCapacity);
                double designCapacity = Convert.ToDouble(battery.DesignCapacity);
                // e.g. 45000 full charge over 50000 design gives 90. A design of 0 yields infinity
                // or, with a full charge of 0 too, NaN, which gives no health.
                double health = fullChargeCapacity / designCapacity * 100;
                // Anything above 100 is clamped, so 52000 over 50000 (104) and an infinite ratio
                // both give "100"; 43100 over 50000 is 86.2, which rounds to "86".
                return health > 100 ? "100" : double.IsNaN(health) ? null : ((int)Math.Round(health)).ToString();
            }
        }


        [ManagementEnumerator]
        public static IEnumerable Enumerate()
        {
            // Filled as batteries are parsed; because the catch below falls through to the return,
            // an exception leaves whatever had been added so far.
            List<VELVEREN_Batteries> battList = new List<VELVEREN_Batteries>();

            // Virtual machines return the empty list; an unresolved data path below returns null.
            if (ClientChecks.CheckForVM())
                { return battList; }

            try
            {
                CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_Batteries", "1");
                string userDataPath = UserSessionInterface.ResolveUserDatapath();

                if (userDataPath == null) { return null; }

                // The same file name is used on every run, and powercfg is told to write the
                // report there.
                string reportName = Path.Combine(userDataPath, "battery-report.xml");
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "powercfg.exe";
                    // The path is quoted because the user data folder may contain spaces.
                    process.StartInfo.Arguments = "/batteryreport /XML /Output \"" + reportName + "\"";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    // Waits for powercfg to finish so the file check and the read below see the
                    // complete report.
                    process.WaitForExit();
                }
                // A missing report is logged as a device without batteries and leaves the list
                // empty.
                if (File.Exists(reportName))
                {
                    CMLogEntryWriter.WriteCMLogEntry("XML Data: Located", "1");
                    XmlSerializer ser = new XmlSerializer(typeof(BatteryReport));

                    // The using block closes the stream after deserialization, before FinishLog
                    // runs.
                    using (FileStream fs = new FileStream(reportName, FileMode.Open))
                    {
                        BatteryReport report = (BatteryReport)ser.Deserialize(fs);

                        // One instance per Battery element, in report order; a report lacking a
                        // Batteries element throws here and lands in the catch.
                        foreach (Battery batt in report.Batteries.Battery)
                        {
                            battList.Add(new VELVEREN_Batteries(batt));
                        }
                    }
                }
                else
                {
                    CMLogEntryWriter.WriteCMLogEntry("XML Data: !Exist", "1");
                    CMLogEntryWriter.WriteCMLogEntry("Device does not support batteries", "2");

                }
            }
            catch (Exception ex)
            {
                CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }
            

            // Logs the final count; the virtual machine return and the null data path return both
            // skip this call.
            CMLogEntryWriter.FinishLog(battList.Count);

            return battList;
        }
    }
}
