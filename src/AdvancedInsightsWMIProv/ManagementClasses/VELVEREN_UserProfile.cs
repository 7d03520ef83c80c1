/*
 * Publishes local user profiles as WMI instances and offers a task that deletes one. Enumerate
 * takes the profile objects from the user-session helper and, for each, reads its SID and local
 * path, resolves the account name, sums the folder size and looks up the last load or unload time
 * in the registry. GetInstance repeats the whole enumeration, folder sizing included, and picks
 * the profile by SID. DeleteProfile passes the SID to the Windows userenv DeleteProfile function.
 */
using AdvancedInsightsWMIProv.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    [ManagementEntity]
    public class VELVEREN_UserProfile
    {

        /// <summary>
        /// This constructor ignores the SID it receives, so an instance built with it has every
        /// property null.
        /// </summary>
        public VELVEREN_UserProfile
        (
            [ManagementName("SID")] string Sid
        )
        { }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that SID, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_UserProfile GetInstance([ManagementName("SID")] string sid)
        {
            return Helper.ManagementKeys.Find<VELVEREN_UserProfile>(Enumerate(), instance => instance.SID, sid);
        }

        public VELVEREN_UserProfile()
        { }

        [ManagementKey]
        public string SID { get; set; }

        [ManagementProbe]
        public string Path { get; set; }

        [ManagementProbe]
        public string AccountName { get; set; }

        [ManagementProbe]
        public string SizeGB { get; set; }

        [ManagementProbe]
        public string LastLoggedIn { get; set; }


        [ManagementEnumerator]
        public static IEnumerable Enumerate()
        {
            List<VELVEREN_UserProfile> userProfileList = new List<VELVEREN_UserProfile>();

            try
            {
                CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_UserProfile", "1");
                var userProfiles = UserSessionInterface.GetUserProfiles();

                foreach (ManagementObject profile in userProfiles)
                {
                    // A missing or non-string SID or LocalPath value becomes null through the as
                    // cast.
                    string sid = profile["SID"] as string;
                    string path = profile["LocalPath"] as string;
                    string accountName;
                    try
                    {
                        // Translation fails for a SID whose account no longer resolves, or for a
                        // null or malformed SID; any such failure gives "Unknown" instead of
                        // dropping the profile.
                        accountName = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
                    }
                    catch
                    {
                        accountName = "Unknown";
                    }
                    
                    if (Directory.Exists(path))
                    {
                        // Bytes over 2^30: 5368709120 bytes gives 5.0, shown as "5.00" by the F2
                        // format below, with the current culture's decimal separator.
                        var sizeGb = GetDirSize(new DirectoryInfo(path)) / 1073741824d;
                        userProfileList.Add(new VELVEREN_UserProfile {
                            SID = sid,
                            Path = path,
                            AccountName = accountName,
                            SizeGB = string.Format("{0:F2}",sizeGb),
                            LastLoggedIn = GetLoggedInTime(sid)
                        });
                    }
                    else
                    {
                        // A missing folder still yields an instance, with SizeGB left null.
                        CMLogEntryWriter.WriteCMLogEntry($"Warning: Expected profile path {path} does not exist. Unable to enumerate profile size.", "2");
                        userProfileList.Add(new VELVEREN_UserProfile {
                            SID = sid,
                            Path = path,
                            AccountName = accountName,
                            LastLoggedIn = GetLoggedInTime(sid)
                        });
                    }
                }

            }
            catch (Exception ex)
            {
                CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }

            CMLogEntryWriter.FinishLog(userProfileList.Count);

            return userProfileList;
        }

        [ManagementTask]
        public static bool DeleteProfile(string Sid)
        {
            CMLogEntryWriter.WriteCMLogEntry("DeleteProfile() method called on " + Sid, "1");
            // Null profile path and computer name make the native call look up the path for the
            // SID itself and act on the local machine.
            bool bSuccess = DeleteProfile(Sid, null, null);
            
            if (bSuccess == false)
            {
                CMLogEntryWriter.WriteCMLogEntry("DeleteProfile() failed", "3");
            }
            else
            {
                CMLogEntryWriter.WriteCMLogEntry("DeleteProfile() success", "1");
            }
            return bSuccess;
        }


        /// <summary>
        /// Same name as the task method but with three string parameters, so calls resolve by
        /// argument count; CharSet.Unicode binds the wide-character export and SetLastError keeps
        /// the error code for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(@"userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern Boolean DeleteProfile(String lpSidString,
            String lpProfilePath, String lpComputerName);


        private static long GetDirSize(DirectoryInfo folder)
        {
            long totsize = 0L;
            // An unreadable folder counts as empty, so sizing goes on with the rest.
            try
            {
                // Only access denials are absorbed; any other IO exception reaches Enumerate's
                // catch and ends the enumeration there.
                foreach (FileInfo file in folder.GetFiles())
                {
                    totsize += file.Length;
                }
                // Reparse points such as junctions are skipped so a link back into the tree or to
                // another volume is neither followed in a loop nor counted twice.
                foreach (DirectoryInfo subdir in folder.GetDirectories().Where(dir => !dir.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToArray())
                {
                    totsize += GetDirSize(subdir);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            return totsize;
        }
        /// <summary>
        /// Returns the later of the profile's last load and unload times as local "yyyy-MM-dd
        /// HH:mm:ss" text, or null when the registry holds neither pair.
        /// </summary>
        private static string GetLoggedInTime(string Sid)
        {
            string lastLoggedIn = null;

            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{Sid}"))
            {
                DateTime loadTime = DateTime.MinValue;
                // Each registry half is a 32-bit DWORD formatted as eight hex digits, so a missing
                // value formats as an empty string and that pair is skipped.
                string loadTimeHigh = $"{key.GetValue("LocalProfileLoadTimeHigh"):X8}";
                string loadTimeLow = $"{key.GetValue("LocalProfileLoadTimeLow"):X8}";

                if (!(string.IsNullOrEmpty(loadTimeHigh) || string.IsNullOrEmpty(loadTimeLow)))
                {
                    // The two halves form one 64-bit FILETIME: high 01D00000 and low 00000001 join
                    // into 0x01D0000000000001, which FromFileTime converts to local time.
                    loadTime = DateTime.FromFileTime(
                        Convert.ToInt64($"0x{loadTimeHigh}{loadTimeLow}", 16)
                    );
                }

                DateTime unloadTime = DateTime.MinValue;
                string unloadTimeHigh = $"{key.GetValue("LocalProfileUnloadTimeHigh"):X8}";
                string unloadTimeLow = $"{key.GetValue("LocalProfileUnloadTimeLow"):X8}";

                if (!(string.IsNullOrEmpty(unloadTimeHigh) || string.IsNullOrEmpty(unloadTimeLow)))
                {
                    unloadTime = DateTime.FromFileTime(
                        Convert.ToInt64($"0x{unloadTimeHigh}{unloadTimeLow}", 16)
                    );
                }

                // MinValue marks an absent time, so when only one time is present it wins the
                // comparison below.
                if (loadTime != DateTime.MinValue || unloadTime != DateTime.MinValue)
                {
                    lastLoggedIn = loadTime > unloadTime ? loadTime.ToString("yyyy-MM-dd HH:mm:ss") : unloadTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            return lastLoggedIn;
        }
    }
}
