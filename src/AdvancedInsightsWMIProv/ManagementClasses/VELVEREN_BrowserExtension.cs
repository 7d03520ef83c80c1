/*
 * Publishes browser extensions as WMI instances whose values come from the user-session helper
 * rather than from code here. Enumerate asks that helper to run the inventory for this type and
 * then reads its XML report into a list; the properties are plain settable fields that hold what
 * the report supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Instrumentation;
using AdvancedInsightsWMIProv.Helper;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    [ManagementEntity]
    public class VELVEREN_BrowserExtension
    {
        /// <summary>
        /// The bind constructor discards the InstallPath it receives, so a bound instance has every
        /// property null.
        /// </summary>
        [ManagementBind]
        public VELVEREN_BrowserExtension (
            [ManagementName("InstallPath")] string manifest
        ) { }

        public VELVEREN_BrowserExtension() { }

        [ManagementKey]
        public string InstallPath { get; set; }

        [ManagementProbe]
        public string Browser { get; set; }

        [ManagementProbe]
        public string User { get; set; }

        [ManagementProbe]
        public string Name { get; set; }

        [ManagementProbe]
        public string Version { get; set; }

        [ManagementProbe]
        public string Author { get; set; }

        [ManagementProbe]
        public string InstalledOn { get; set; }

        [ManagementProbe]
        public string ID { get; set; }

        [ManagementEnumerator]
        public static IEnumerable Enumerate()
        {

            List<VELVEREN_BrowserExtension> manifestList = new List<VELVEREN_BrowserExtension>();

            try
            {
                CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_BrowserExtension", "1");
                UserSessionInterface.RunInventory<VELVEREN_BrowserExtension>(true);
                // If this throws or finds no report, the list is empty, so Count below is safe.
                manifestList = UserSessionInterface.GetXMLReport<VELVEREN_BrowserExtension>() ?? new List<VELVEREN_BrowserExtension>();
            }
            catch (Exception ex)
            {
                CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }

            // The count is logged even when the inventory or the report read failed, in which case
            // it is zero.
            CMLogEntryWriter.FinishLog(manifestList.Count);

            return manifestList;
        }
    }
}
