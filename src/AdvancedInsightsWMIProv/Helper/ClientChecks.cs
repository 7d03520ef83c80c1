/*
 * Two WMI checks on Win32_ComputerSystem that tell callers whether to skip enumeration on this
 * machine, each logging its reason when it returns true.
 */
using System;
using System.Linq;
using System.Management;

namespace AdvancedInsightsWMIProv.Helper
{
    internal static class ClientChecks
    {
        /// <summary>
        /// Reads the first Win32_ComputerSystem row and returns true when its upper-cased Model
        /// contains VMWARE, VIRTUAL or HVM DOMU; a null model counts as not a VM.
        /// </summary>
        public static bool CheckForVM()
        {
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem");
            ManagementObject mo = mbs.Get().Cast<ManagementObject>().FirstOrDefault();

            string model = mo["Model"]?.ToString().ToUpper();
            if (model != null)
            {
                if (model.Contains("VMWARE") || model.Contains("VIRTUAL") || model.Contains("HVM DOMU"))
                {
                    CMLogEntryWriter.WriteCMLogEntry("Virtual Machine detected: skipping enumeration", "1");
                    mbs.Dispose();
                    mo.Dispose();
                    return true; // Is a VM
                }
            }
            mbs.Dispose();
            mo.Dispose();
            return false; // Not a VM
        }


        internal static bool CheckForDC()
        {
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("SELECT DomainRole FROM Win32_ComputerSystem");
            ManagementObject mo = mbs.Get().Cast<ManagementObject>().FirstOrDefault();
            // Only DomainRole values 4 and 5 are treated as a domain controller, matching the log
            // text; every other role returns false.
            int domainRole = Convert.ToInt32(mo["DomainRole"]);
            if (domainRole == 4 || domainRole == 5)
            {
                CMLogEntryWriter.WriteCMLogEntry("Domain Controller Detected: skipping enumeration", "1");
                mbs.Dispose();
                mo.Dispose();
                return true;
            }
            mbs.Dispose();
            mo.Dispose();
            return false;
        }
    }
}
