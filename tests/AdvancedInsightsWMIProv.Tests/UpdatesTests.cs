using AdvancedInsightsWMIProv.ManagementClasses;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class UpdatesTests
    {
        /// <summary>
        /// Service ID of the Microsoft Update entry; it names the catalog file, and the tests look
        /// for it in services.xml after enumeration.
        /// </summary>
        private const string MU = "7971f918-a847-4430-9279-4a52d1efe18d";

        /// <summary>
        /// Builds one Windows Update client event in the Windows event XML schema, varying only the
        /// event ID, update GUID and UTC time; the tripled braces in the interpolated string write
        /// the GUID inside literal braces, so "a1" becomes {a1}.
        /// </summary>
        private static string Event(int id, string guid, string time)
        {
            return $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Microsoft-Windows-WindowsUpdateClient'/><EventID>{id}</EventID><TimeCreated SystemTime='{time}'/></System>"
                + $"<EventData><Data Name='updateTitle'>t</Data><Data Name='updateGuid'>{{{guid}}}</Data></EventData></Event>";
        }

        /// <summary>
        /// The constructor already adds Win32_ComputerSystem, and this hotfix's KB5032007 matches
        /// update a2's article, so a2 can take the hotfix's InstalledOn when no install event
        /// applies.
        /// </summary>
        private static StandInMachine Machine(string services)
        {
            StandInMachine machine = new StandInMachine().Wmi(@"root\cimv2", "Win32_QuickFixEngineering", new { HotFixID = "KB5032007", InstalledOn = "12/13/2023" });
            machine.Write("wua/services.xml", $"<Services>{services}</Services>");
            // a1 has one product, a2 has two products with a classification between them, and a3
            // is not installed and has no KB or categories; the tests expect the rows in this
            // catalog order.
            machine.Write($"wua/catalog-{MU}.xml", "<Catalog Name='Microsoft Update'>"
                + "<Update UpdateID='a1' Title='Cumulative (KB5034123)' IsInstalled='true' LastDeploymentChangeTime='2024-01-09T00:00:00'><KBArticleID>5034123</KBArticleID>"
                + "<Category Name='Windows 11' CategoryID='p11' Type='Product'/><Category Name='Security Updates' CategoryID='c1' Type='UpdateClassification'/></Update>"
                + "<Update UpdateID='a2' Title='.NET (KB5032007)' IsInstalled='true' LastDeploymentChangeTime='2023-12-12T00:00:00'><KBArticleID>5032007</KBArticleID>"
                + "<Category Name='Windows 10' CategoryID='p10' Type='Product'/><Category Name='Updates' CategoryID='c2' Type='UpdateClassification'/><Category Name='Windows 11' CategoryID='p11' Type='Product'/></Update>"
                + "<Update UpdateID='a3' Title='Defender' IsInstalled='false' LastDeploymentChangeTime='2024-01-11T00:00:00'/></Catalog>");
            // a1 has two ID 19 events, and the later one (2024-02-01) is the expected InstalledOn.
            // a2's only event has ID 43, and a2 is expected to get the hotfix date, so that event
            // does not count as an install.
            machine.Write("winevt/System.xml", "<Events>" + Event(19, "a1", "2024-01-10T03:12:45Z") + Event(19, "a1", "2024-02-01T10:00:00Z")
                + Event(43, "a2", "2024-03-01T10:00:00Z") + "</Events>");
            return machine;
        }

        [Fact]
        public void Updates_job_registers_Microsoft_Update_searches_it_and_removes_it_again()
        {
            // Only another service is registered, so enumeration is expected to register Microsoft
            // Update for the search and unregister it afterwards.
            StandInMachine machine = Machine($"<Service ServiceID='9482F4B4-E343-43B6-B170-9A65BC822C77' Name='Windows Update' IsRegisteredWithAU='true'/>");
            string services = File.ReadAllText(Path.Combine(machine.Root, "wua/services.xml"));

            var updates = VELVEREN_Updates.Enumerate().Cast<VELVEREN_Updates>().ToList();

            // The statuses follow IsInstalled for a1, a2 and a3: true, true, false.
            Assert.Equal(new[] { "Installed", "Installed", "Missing" }, updates.Select(u => u.Status));
            Assert.All(updates, u => Assert.Equal("MU", u.Service));
            // DatePosted is LastDeploymentChangeTime reformatted as yyyy-MM-dd HH:mm:ss.
            Assert.Equal(("5034123", "Security Updates", "Windows 11", "p11", "2024-01-09 00:00:00"), (updates[0].ArticleId, updates[0].Classification, updates[0].Product, updates[0].ProductID, updates[0].DatePosted));
            // Only Product categories, in their order, and only classification ones.
            Assert.Equal(("Windows 10/Windows 11", "p10/p11", "Updates"), (updates[1].Product, updates[1].ProductID, updates[1].Classification));
            // a3 has no KBArticleID element, so ArticleId is null, but its missing categories give
            // empty strings rather than null.
            Assert.Equal((null, "", ""), (updates[2].ArticleId, updates[2].Product, updates[2].Classification));
            // InstalledOn: the latest install event, else the hotfix by KB, else nothing.
            Assert.Equal(new DateTime(2024, 2, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), updates[0].InstalledOn);
            // a2 has no ID 19 event, so it takes the hotfix's InstalledOn, passed through as
            // written rather than reformatted.
            Assert.Equal("12/13/2023", updates[1].InstalledOn);
            Assert.Null(updates[2].InstalledOn);
            // The log line and the missing ID together show the temporary registration was undone.
            Assert.Contains("Redisabling Microsoft Update", machine.Log);
            Assert.DoesNotContain(MU, File.ReadAllText(Path.Combine(machine.Root, "wua/services.xml")));
        }

        [Fact]
        public void Updates_leave_Microsoft_Update_registered_when_it_already_was()
        {
            // Microsoft Update is already registered, so enumeration should only log that and
            // leave the entry in place.
            StandInMachine machine = Machine($"<Service ServiceID='{MU}' Name='Microsoft Update' IsRegisteredWithAU='true'/>");

            Assert.Equal(3, VELVEREN_Updates.Enumerate().Cast<VELVEREN_Updates>().Count());

            Assert.Contains("Microsoft Update: Already Enabled", machine.Log);
            Assert.DoesNotContain("Redisabling", machine.Log);
            Assert.Contains(MU, File.ReadAllText(Path.Combine(machine.Root, "wua/services.xml")));
        }

        [Fact]
        public void Updates_are_listed_when_the_event_log_cannot_be_read_and_a_hotfix_has_no_date()
        {
            // A second hotfix is added for a1's KB without an InstalledOn property.
            StandInMachine machine = Machine($"<Service ServiceID='{MU}' Name='Microsoft Update' IsRegisteredWithAU='true'/>")
                .Wmi(@"root\cimv2", "Win32_QuickFixEngineering", new { HotFixID = "KB5034123" });
            // An unclosed root element makes the event log unreadable as XML, so the provider is
            // expected to log the failure and fall back to hotfixes.
            machine.Write("winevt/System.xml", "<Events>");

            var updates = VELVEREN_Updates.Enumerate().Cast<VELVEREN_Updates>().ToList();

            Assert.Equal(3, updates.Count);
            // With no install events, the hotfix is asked, and it has no InstalledOn.
            Assert.Null(updates[0].InstalledOn);
            Assert.Contains("Failed to collect Update install events", machine.Log);
        }
    }
}
