/*
 * Writes timestamped entries in a bracketed log format to an inventory log. The log lives in the
 * client logging directory named in the registry, or in the temp folder when that lookup fails.
 * The directory is resolved on first use and cached in static fields shared by all callers. Before
 * each write the log is rotated once it passes 5 MB, and FinishLog ends an enumeration with its
 * instance count and a separator line.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace AdvancedInsightsWMIProv.Helper
{
    public static class CMLogEntryWriter
    {
        /// <summary>
        /// Stays empty until the first write, so it also acts as the flag that all three path
        /// fields have been set.
        /// </summary>
        private static string logFilePath;
        private static string logFile;
        private static string oldLogFile;

        public static void WriteCMLogEntry(string value, string severity = "1")
        {
            if (string.IsNullOrEmpty(logFilePath))
            {
                try
                {
                    // A missing value makes GetValue return null, so ToString throws and the catch
                    // falls back to the temp folder; quotes around the stored path are trimmed.
                    logFilePath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\CCM\Logging\@Global", "LogDirectory", null).ToString().Trim('\"');
                }
                catch
                {
                    logFilePath = Path.GetTempPath();
                }
                logFile = Path.Combine(logFilePath, "VELVERENInventory.log");
                oldLogFile = Path.Combine(logFilePath, "VELVERENInventory.lo_");
            }
            if (File.Exists(logFile))
            {
                // GetFileSizeInBytes("5MB") is 5 × 1024 × 1024 = 5,242,880, so a larger log is
                // renamed to the .lo_ file, replacing any earlier one, and at most two files
                // remain.
                if (new FileInfo(logFile).Length > GetFileSizeInBytes("5MB"))
                {
                    if (File.Exists(oldLogFile))
                    {
                        File.Delete(oldLogFile);
                    }
                    File.Move(logFile, oldLogFile);
                }
            }

            // The offset in minutes is appended directly after the milliseconds, e.g. an offset of
            // 60 gives HH:mm:ss.fff60.
            string time = DateTime.Now.ToString("HH:mm:ss.fff") + TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes.ToString();
            string date = DateTime.Now.ToString("MM-dd-yyyy");
            string context = WindowsIdentity.GetCurrent().Name;
            string thread = Thread.CurrentThread.ManagedThreadId.ToString();
            Assembly assembly = Assembly.GetExecutingAssembly();
            string component = "AI WMI Provider v" + assembly.GetName().Version.ToString();

            string logMessage = $"<![LOG[{value}]LOG]!><time=\"{time}\" date=\"{date}\" component=\"{component}\" context=\"{context}\" type=\"{severity}\" thread=\"{thread}\" file=\"\">";

            try
            {
                // A failed append is only reported to the console, so it does not throw back to
                // the caller.
                File.AppendAllText(logFile, logMessage + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to append log entry to VELVERENInventory.log file. Error message: " + ex.Message);
            }
        }

        /// <summary>
        /// "5MB" gives 5,242,880, "512" gives 512, and text that does not parse gives 0.
        /// </summary>
        private static long GetFileSizeInBytes(string sizeString)
        {
            long sizeInBytes = 0;
            if (sizeString.EndsWith("MB", StringComparison.OrdinalIgnoreCase))
            {
                if (long.TryParse(sizeString.Substring(0, sizeString.Length - 2), out long sizeInMB))
                {
                    sizeInBytes = sizeInMB * 1024 * 1024;
                }
            }
            else
            {
                if (long.TryParse(sizeString, out long size))
                {
                    sizeInBytes = size;
                }
            }

            return sizeInBytes;
        }

        public static void FinishLog(int count)
        {
            // A zero count is written with severity 2 so empty enumerations stand out from normal
            // lines.
            if(count == 0)
            {
                CMLogEntryWriter.WriteCMLogEntry($"Instances Enumerated: 0", "2");
            }
            else
            {
                CMLogEntryWriter.WriteCMLogEntry($"Instances Enumerated: {count}", "1");
            }
            CMLogEntryWriter.WriteCMLogEntry("**************************************************************************", "1");
        }
    }
}
