/*
 * Feeds the local-groups class passwd and group files and checks how it splits each group's
 * entries. A name listed in passwd becomes a user member and any other name a nested group, each
 * prefixed with the machine name. On a domain controller the class must return null.
 */
using AdvancedInsightsWMIProv.ManagementClasses;
using System;
using System.Linq;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class LocalGroupsTests
    {
        [Fact]
        public void LocalGroups_job_splits_user_members_from_nested_groups()
        {
            StandInMachine machine = new StandInMachine();
            machine.Write("etc/passwd", "alice:x:1000:1000::/home/alice:/bin/sh\nbob:x:1001:1001::/home/bob:/bin/sh\n");
            // Helpdesk appears in the Administrators list but not in passwd, so it is expected
            // under GroupMembers; Guests has an empty list.
            machine.Write("etc/group", "Administrators:x:544:alice,Helpdesk\nHelpdesk:x:1100:bob\nGuests:x:546:\n");
            string m = Environment.MachineName;

            var groups = VELVEREN_LocalGroups.Enumerate().Cast<VELVEREN_LocalGroups>().ToDictionary(g => g.GroupName);

            Assert.Equal(new[] { "Administrators", "Helpdesk", "Guests" }, groups.Keys);
            Assert.Equal(new[] { $@"{m}\alice" }, groups["Administrators"].Members);
            Assert.Equal(new[] { $@"{m}\Helpdesk" }, groups["Administrators"].GroupMembers);
            Assert.Equal(new[] { $@"{m}\bob" }, groups["Helpdesk"].Members);
            Assert.Empty(groups["Helpdesk"].GroupMembers);
            Assert.Empty(groups["Guests"].Members);
        }

        [Fact]
        public void LocalGroups_on_a_domain_controller_lists_nothing()
        {
            // DomainRole 5 is a primary domain controller, and here the expected result is null
            // rather than an empty sequence.
            new StandInMachine().Only(@"root\cimv2", "Win32_ComputerSystem", new { Model = "PowerEdge R740", DomainRole = (ushort)5 });

            Assert.Null(VELVEREN_LocalGroups.Enumerate());
        }
    }
}
