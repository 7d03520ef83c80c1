/*
 * Exposes per-user installed applications as WMI instances through the instrumentation attributes.
 * Enumerate walks the profiles from UserSessionInterface, loading each registry hive when needed,
 * and builds one instance per subkey of that user's Uninstall key. Each instance wraps a
 * UserAppReg filled from the subkey's values, and its probes supply fallbacks for the key path and
 * the install date. GetInstance and the Uninstall task both re-run Enumerate and pick an entry by
 * InstallLocation. Uninstall sends the stored command through the session helper only while the
 * owning user is logged on.
 */
using AdvancedInsightsWMIProv.Helper;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    [ManagementEntity]
    public class VELVEREN_UserApps
    {
        /// <summary>
        /// Holds the registry values of the wrapped app; every probe except User reads through it.
        /// </summary>
        private UserAppReg userApp;

        public VELVEREN_UserApps([ManagementName("InstallLocation")] UserAppReg key)
        {
            userApp = key;
        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that InstallLocation, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_UserApps GetInstance([ManagementName("InstallLocation")] string installLocation)
        {
            return Helper.ManagementKeys.Find<VELVEREN_UserApps>(Enumerate(), instance => instance.InstallLocation, installLocation);
        }

        [ManagementKey]
        public string InstallLocation
        {
            get 
            {
                // The key falls back first to BundleCachePath, then to the DisplayIcon folder; an
                // entry that has none of the three gets a null key.
                if (userApp.InstallLocation == null && userApp.BundleCachePath != null)
                {
                    return userApp.BundleCachePath;
                }

                if(userApp.InstallLocation == null && userApp.DisplayIcon != null)
                {
                    // The greedy group keeps everything up to the last backslash, e.g.
                    // C:\Apps\Tool\tool.exe,0 gives C:\Apps\Tool\; an icon path with no backslash
                    // does not match and falls through to null.
                    string pattern = @"^(.*\\).*";
                    Match match = Regex.Match(userApp.DisplayIcon, pattern);
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }

                return userApp.InstallLocation; 
            }
        }

        [ManagementProbe]
        public string DisplayName { get { return userApp.DisplayName; } }

        [ManagementProbe]
        public string DisplayVersion { get { return userApp.DisplayVersion; } }

        [ManagementProbe]
        public string QuietUninstallString { get { return userApp.QuietUninstallString; } }

        [ManagementProbe]
        public string UninstallString { get { return userApp.UninstallString; } }

        [ManagementProbe]
        public string Publisher { get { return userApp.Publisher; } }

        [ManagementProbe]
        public string InstallDate
        {
            get 
            {
                // A missing date falls back to the creation time of the InstallLocation folder,
                // then of the BundleCachePath file, using the raw registry values rather than the
                // derived key.
                if (userApp.InstallDate == null)
                {
                    // Check if InstallLocation exists as a folder and if so use folder creation date
                    if (userApp.InstallLocation != null && Directory.Exists(userApp.InstallLocation))
                    {
                        DateTime folderDate = Directory.GetCreationTime(userApp.InstallLocation);
                        return folderDate.ToString("yyyy-MM-dd HH:mm:ss");
                    }

                    // Check if BundleCachePath exists as a file and if so use file creation date
                    if (userApp.BundleCachePath != null && File.Exists(userApp.BundleCachePath))
                    {
                        DateTime fileDate = File.GetCreationTime(userApp.BundleCachePath);
                        return fileDate.ToString("yyyy-MM-dd HH:mm:ss");
                    }

                    return null;
                }

                try
                {
                    // Hyphens are stripped so both yyyyMMdd and yyyy-MM-dd parse, giving
                    // yyyy-MM-dd 00:00:00; any other form throws and is returned unchanged.
                    DateTime date = DateTime.ParseExact(userApp.InstallDate.Replace("-", ""), "yyyyMMdd", null);
                    return date.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch
                {
                    return userApp.InstallDate;
                }
            }
        }

        [ManagementProbe]
        public string User { get; set; }

        [ManagementTask]
        public static void Uninstall(string App, [Optional] string Parameters)
        {
            CMLogEntryWriter.WriteCMLogEntry("VELVEREN_UserApps.Uninstall() method called", "1");
            try
            {
                // App is compared case-sensitively with the derived InstallLocation key, and only
                // the first match is used; when nothing matches, the method returns silently.
                var instance = Enumerate().Cast<VELVEREN_UserApps>().Where(x => x.InstallLocation == App).FirstOrDefault();
                if (instance == null)
                {
                    return;
                }

                // Check if user is logged on
                if (UserSessionInterface.GetLoggedInUsers().Contains(instance.User))
                {
                    string command = null;
                    if(instance.QuietUninstallString != null)
                    {
                        command = instance.QuietUninstallString + " " + Parameters;
                    }
                    else
                    {
                        command = instance.UninstallString + " " + Parameters;
                    }
                    // The command goes to the helper behind -EXECUTE through a scheduled task that
                    // runs as that user, and the call waits for the task to finish.
                    UserSessionInterface.RunAsUser($"-EXECUTE {command}", instance.User, "true");
                }
            }
            catch(Exception ex)
            {
                // Failures are logged rather than thrown, so the method returns normally either
                // way.
                CMLogEntryWriter.WriteCMLogEntry($"Method Failed. Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }
        }

        [ManagementEnumerator]
        public static IEnumerable Enumerate()
        {
            List<VELVEREN_UserApps> instances = new List<VELVEREN_UserApps>();
            try
            {
                CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_UserApps", "1");

                foreach (var user in UserSessionInterface.GetUserProfiles())
                {
                    // The SID names the hive under HKEY_USERS, both for reading keys and for REG
                    // LOAD and UNLOAD.
                    string sid = user["SID"] as string;

                    // Translate SID to local user account name
                    string userName;
                    try
                    {
                        userName = new System.Security.Principal.SecurityIdentifier(sid).Translate(typeof(System.Security.Principal.NTAccount)).Value; // e.g. "DOMAIN\\user" or "MACHINE\\user"
                    }
                    catch
                    {
                        userName = sid; // Fallback to SID if translation fails
                    }

                    // Check if hive is not loaded; only a hive loaded here is unloaded below
                    bool hiveLoaded = Convert.ToBoolean(user["Loaded"]);
                    if (!hiveLoaded)
                        RegistryMapper.HiveLoader("LOAD", sid, user["LocalPath"] as string);

                    // This using block closes the uninstall key before the unload below, since an
                    // open handle into a loaded hive keeps REG UNLOAD from releasing it.
                    using (var uninstallKey = Registry.Users.OpenSubKey(@$"{sid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallKey != null)
                        {
                            string[] subKeys = uninstallKey.GetSubKeyNames();
                            if (subKeys.Length > 0)
                            {
                                foreach (string subKey in subKeys)
                                {
                                    using (var key = uninstallKey.OpenSubKey(subKey))
                                    {
                                        // Every subkey becomes one instance even when its values
                                        // are empty, so an entry can end up with a null key.
                                        UserAppReg app = RegistryMapper.KeyToObject<UserAppReg>(key);
                                        instances.Add(new VELVEREN_UserApps(app) { User = userName });
                                    }
                                }
                            }
                        }
                    }

                    if (!hiveLoaded)
                        RegistryMapper.HiveLoader("UNLOAD", sid);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the walk over the remaining profiles, but the instances
                // gathered so far are still counted and returned.
                CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }
            CMLogEntryWriter.FinishLog(instances.Count);
            return instances;
        }
    }

    /// <summary>
    /// Property names match registry value names so that RegistryMapper.KeyToObject can fill them
    /// by name; all are strings to fit its string assignment.
    /// </summary>
    public class UserAppReg
    {
        public string InstallLocation { get; set; }

        public string DisplayName { get; set; }

        public string DisplayVersion { get; set; }

        public string QuietUninstallString { get; set; }

        public string UninstallString { get; set; }

        public string Publisher { get; set; }

        public string InstallDate { get; set; }

        public string User { get; set; }

        public string BundleCachePath { get; set; }

        public string DisplayIcon { get; set; }
    }
}
