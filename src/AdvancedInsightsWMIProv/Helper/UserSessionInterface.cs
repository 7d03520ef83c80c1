/*
 * Connects the provider to user sessions. It finds user profiles and the accounts that own
 * explorer.exe through WMI. It starts an inventory helper either directly or as a logged-on user
 * through a one-off scheduled task, then reads back the XML that the helper leaves in a shared
 * data folder. Both launch paths first resolve the helper from the registry and do nothing when it
 * is absent. The run methods pass typeof(T).Name to the helper, and GetXMLReport<T> reads T.Name +
 * ".xml", so the type name links a run to its report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace AdvancedInsightsWMIProv.Helper
{
    public static class UserSessionInterface
    {
        /// <summary>
        /// Special profiles are excluded in the query, then any whose local path contains SQL or
        /// DefaultAppPool are dropped; Count() for the log line runs that filter over the results.
        /// </summary>
        public static IEnumerable<ManagementObject> GetUserProfiles()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_UserProfile WHERE Special = False"))
            {
                IEnumerable<ManagementObject> userProfiles = searcher.Get().Cast<ManagementObject>().Where(profile =>
                {
                    string localPath = profile["LocalPath"].ToString();
                    return !localPath.Contains("SQL") && !localPath.Contains("DefaultAppPool");
                });


                CMLogEntryWriter.WriteCMLogEntry($"User Profiles Discovered: {userProfiles.Count()}", "1");
                return userProfiles;
            }
        }

        public static List<string> GetLoggedInUsers()
        {
            List<string> users = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'"))
            {
                ManagementObjectCollection processes = searcher.Get();
                if (processes != null)
                {
                    foreach (ManagementObject process in processes)
                    {
                        string[] argList = new string[2];
                        process.InvokeMethod("GetOwner", argList);
                        string userName = argList[1] + "\\" + argList[0];

                        if (!users.Contains(userName))
                        {
                            CMLogEntryWriter.WriteCMLogEntry($"User Session: {userName}", "1");
                            users.Add(userName);
                        }
                    }
                }
                else
                {
                    CMLogEntryWriter.WriteCMLogEntry("User Session: NULL", "1");
                }
            }

            // An empty result comes back as null, not as an empty list, so callers must check for
            // null.
            return users?.Count == 0 ? null : users;
        }

        private static string ResolveUSessionInvPath()
        {
            // Reads the helper folder from a Path value under HKLM; returns null when the key, the
            // value or USessionInv.exe is absent.
            string regExtensionPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RallaTix\Inventory Extensions")?.GetValue("Path") as string;
            string usessionInvPath = regExtensionPath == null ? null : Path.Combine(regExtensionPath, "USessionInv.exe");
            return File.Exists(usessionInvPath) ? usessionInvPath : null;
        }

        public static void RunAsUser(string inventoryAction, [Optional] string userId, string wait = "true")
        {
            string path = ResolveUSessionInvPath();
            if (path == null)
            {
                return;
            }

            // Without a user id, the first logged-on account is used; when no session is found,
            // the call does nothing.
            if (userId == null)
            { 
                userId = GetLoggedInUsers()?.FirstOrDefault();
                if (userId == null)
                {
                    return;
                }
            }

            using (PowerShell powershell = PowerShell.Create())
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    powershell.Runspace = runspace;

                    // The script registers a hidden task named AI Immediate for the user and
                    // starts it. When {3} is true it polls the task's state once a second until
                    // the task stops running or about 300 seconds pass, then unregisters it.
                    // Braces are doubled because the text goes through string.Format.
                    string command = @"
                    $Action = New-ScheduledTaskAction -Execute '{0}' -Argument '{1}'
                    $Settings = New-ScheduledTaskSettingsSet -Hidden -DontStopIfGoingOnBatteries -AllowStartIfOnBatteries
                    $TaskDefinition = New-ScheduledTask -Action $Action -Settings $Settings
                    Register-ScheduledTask -TaskName 'AI Immediate' -InputObject $TaskDefinition -User '{2}' -Force
                    Get-ScheduledTask -TaskName 'AI Immediate' | Start-ScheduledTask
                    $time = 0
                    if(${3})
                    {{
                        do {{
                            if($time -gt 300)
                            {{
                                break
                            }}
                            $time++
                            Start-Sleep -Milliseconds 1000
                            $Task = Get-ScheduledTask -TaskName 'AI Immediate'
                        }} while ($Task.State -eq 'Running')
                    }}
                    Unregister-ScheduledTask -TaskName 'AI Immediate' -Confirm:$false";

                    // Single quotes are doubled so they stay literal inside the script's
                    // single-quoted strings, e.g. it's becomes it''s. wait maps to true or false,
                    // so ${3} reads as $true or $false, and a null action becomes an empty
                    // argument.
                    command = string.Format(command, path.Replace("'", "''"), inventoryAction?.Replace("'", "''"), userId.Replace("'", "''"), string.Equals(wait, "true", StringComparison.OrdinalIgnoreCase) ? "true" : "false");
                    powershell.AddScript(command);
                    powershell.Invoke();

                    // Script errors are logged with severity 3 and not thrown, so callers get no
                    // failure signal.
                    if (powershell.HadErrors)
                    {
                        foreach (ErrorRecord error in powershell.Streams.Error)
                        {
                            CMLogEntryWriter.WriteCMLogEntry($"ERROR while Executing PowerShell: {error}", "3");
                        }
                    }
                }
            }
        }

        public static void RunInventory<T>(bool wait = true)
        {
            string path = ResolveUSessionInvPath();
            if (path == null)
            {
                return;
            }

            using (var process = new Process())
            {
                process.StartInfo.FileName = path;
                process.StartInfo.Arguments = typeof(T).Name ?? "";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Standard output is drained asynchronously so its pipe cannot fill and stall the
                // helper.
                process.BeginOutputReadLine();

                // Without wait the helper is left running, so its errors and exit code are not read.
                string errorOutput = wait ? process.StandardError.ReadToEnd() : null;

                // Standard error is read to the end before WaitForExit, because waiting first
                // could block forever once the helper fills the error pipe.
                if (wait)
                {
                    process.WaitForExit();
                }

                // A failure is logged only when the exit code is non-zero and the helper wrote to
                // standard error.
                if (wait && process.ExitCode != 0 && !String.IsNullOrEmpty(errorOutput))
                {
                    CMLogEntryWriter.WriteCMLogEntry($"USessionInv.exe error: {errorOutput}", "3");
                }
            }
        }


        public static void RunInventoryAsUser<T>([Optional] string userID, bool wait = true)
        {
            RunAsUser(typeof(T).Name, userID, wait ? "true" : "false");
        }

        public static List<T> GetXMLReport<T>()
        {
            string userDataPath = ResolveUserDatapath();
            string xmlPath = userDataPath == null ? null : Path.Combine(userDataPath, typeof(T).Name + ".xml");

            // File.Exists is false for the null path produced when the data folder is missing, so
            // that case logs !Exist and returns null.
            if (File.Exists(xmlPath))
            {
                CMLogEntryWriter.WriteCMLogEntry("XML Data: Located", "1");
                // The file must hold a serialized List<T>; a malformed file makes Deserialize
                // throw to the caller.
                var serializer = new XmlSerializer(typeof(List<T>));
                using (var reader = new FileStream(xmlPath, FileMode.Open))
                {
                    return (List<T>)serializer.Deserialize(reader);
                }
            }
            else
            {
                CMLogEntryWriter.WriteCMLogEntry("XML Data: !Exist", "1");
            }

            return null;
        }

        internal static string ResolveUserDatapath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaTix", "Advanced Insights", "UserData");
            if (Directory.Exists(path))
            {
                return path;
            }

            CMLogEntryWriter.WriteCMLogEntry($"Failed to resolve path: {path}", "3");
            return null;
        }

    }
}
