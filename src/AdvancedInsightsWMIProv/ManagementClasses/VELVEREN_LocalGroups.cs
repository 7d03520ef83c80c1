/*
 * Lists this computer's local groups through the ADSI WinNT provider as WMI instances holding each
 * group's name, user members and group members, each member written as a prefix, a backslash and a
 * name. Enumerate builds one instance per child entry of schema class Group and disposes that
 * entry right afterwards, so the constructor reads everything it needs at once through GetMembers.
 * On a domain controller Enumerate returns null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Management.Instrumentation;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    [ManagementEntity()]
    public class VELVEREN_LocalGroups
    {
        public VELVEREN_LocalGroups([ManagementName("GroupName")] DirectoryEntry group)
        {
            GroupName = group.Name;
            // Members are read here, while the entry is open, because Enumerate disposes the group
            // entry as soon as the constructor returns.
            Members = GetMembers(group, "User");
            GroupMembers = GetMembers(group, "Group");
        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that GroupName, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_LocalGroups GetInstance([ManagementName("GroupName")] string groupName)
        {
            return Helper.ManagementKeys.Find<VELVEREN_LocalGroups>(Enumerate(), instance => instance.GroupName, groupName);
        }


        // Regular properties

        [ManagementKey]
        public string GroupName { get; set; }

        [ManagementProbe()]
        public string[] Members { get; set; }

        [ManagementProbe()]
        public string[] GroupMembers { get; set; }

        [ManagementEnumerator()]
        public static IEnumerable Enumerate()
        {
            List<VELVEREN_LocalGroups> localGroups = new List<VELVEREN_LocalGroups>();
            if (Helper.ClientChecks.CheckForDC())
            {
                // This path returns null rather than the empty list and writes nothing to the log.
                return null;
            }
            try
            {
                Helper.CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_LocalGroups", "1");
                using (DirectoryEntry localMachine = new DirectoryEntry($@"WinNT://{Environment.MachineName},computer"))
                {
                    foreach (DirectoryEntry group in localMachine.Children.Cast<DirectoryEntry>().Where(entry => entry.SchemaClassName == "Group"))
                    {
                        using (group)
                        {
                            localGroups.Add(new VELVEREN_LocalGroups(group));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }

            Helper.CMLogEntryWriter.FinishLog(localGroups.Count);

            return localGroups;
        }

        public static string[] GetMembers(DirectoryEntry group, string memberType)
        {
            // Members is invoked through ADSI. If its result is not enumerable, the method returns
            // null rather than an empty array.
            if (!(group.Invoke("Members") is IEnumerable members))
            {
                return null;
            }

            return members
                .Cast<object>()
                .Select(member => new DirectoryEntry(member))
                .Where(member => member.SchemaClassName == memberType)
                .Select(memberEntry =>
                {
                    string domain = memberEntry.Path.Split('/')[memberEntry.Path.Count(c => c == '/') - 1];
                    string member = memberEntry.Name;
                    return $@"{domain}\{member}";
                })
                .ToArray();
        }
    }
}
