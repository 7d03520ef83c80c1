/*
 * Seeds two user profiles, one holding an extension in each of two browsers' profile folders and
 * one with no browser data. It then checks that Enumerate lists exactly those two extensions, with
 * fields read from each manifest and from its folder path.
 */
using AdvancedInsightsWMIProv.ManagementClasses;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvancedInsightsWMIProv.Tests
{
    public class BrowserExtensionTests
    {
        [Fact]
        public void BrowserExtension_job_lists_the_Chrome_and_Edge_extensions_of_each_profile()
        {
            StandInMachine machine = new StandInMachine();
            // Both profiles are ordinary (Special false); bob's adds nothing because only a text
            // file exists under it.
            machine.Wmi(@"root\cimv2", "Win32_UserProfile", new { SID = "S-1-5-21-9-9101", LocalPath = Path.Combine(machine.Root, "ann"), Special = false })
                .Wmi(@"root\cimv2", "Win32_UserProfile", new { SID = "S-1-5-21-9-9102", LocalPath = Path.Combine(machine.Root, "bob"), Special = false });
            // The author here is an object holding an email, and in the next manifest it is a
            // plain string; both forms must fill Author. The ID is the folder above the version
            // folder.
            machine.Write("ann/AppData/Local/Google/Chrome/User Data/Default/Extensions/abc/1.2_0/manifest.json", "{\"name\":\"Notes\",\"version\":\"1.2\",\"author\":{\"email\":\"a@contoso.com\"}}");
            machine.Write("ann/AppData/Local/Microsoft/Edge/User Data/Profile 1/Extensions/def/3.0_0/manifest.json", "{\"name\":\"Blocker\",\"version\":\"3.0\",\"author\":\"Fabrikam\"}");
            machine.Write("bob/Documents/readme.txt", "no browser");

            // Sorting by Browser fixes the index order, whatever order the profiles are scanned
            // in.
            var extensions = VELVEREN_BrowserExtension.Enumerate().Cast<VELVEREN_BrowserExtension>().OrderBy(e => e.Browser).ToList();

            Assert.Equal(("Chrome", "ann", "Notes", "1.2", "a@contoso.com", "abc"), (extensions[0].Browser, extensions[0].User, extensions[0].Name, extensions[0].Version, extensions[0].Author, extensions[0].ID));
            Assert.Equal(("Edge", "Blocker", "Fabrikam", "def"), (extensions[1].Browser, extensions[1].Name, extensions[1].Author, extensions[1].ID));
            Assert.EndsWith("Extensions/def/3.0_0", extensions[1].InstallPath);
            Assert.Equal(2, extensions.Count);
        }
    }
}
