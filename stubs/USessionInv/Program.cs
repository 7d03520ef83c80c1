// Stand-in for USessionInv.exe, the product's user-session helper: VELVEREN_BrowserExtension and
// VELVEREN_MonitorBound write <UserData>/<name>.xml for the provider; -EXECUTE command... runs the
// command and exits with its exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using AdvancedInsightsWMIProv.ManagementClasses;

namespace USessionInv
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static int Main(string[] args)
        {
            switch (args[0])
            {
                case "VELVEREN_BrowserExtension":
                    Write(BrowserExtensions());
                    break;
                case "VELVEREN_MonitorBound":
                    Write(MonitorBounds());
                    break;
                case "-EXECUTE":
                    // Mono splits Arguments as a shell would: the command goes in single quotes.
                    string command = string.Join(" ", args.Skip(1)).Replace("'", @"'\''");
                    using (Process process = Process.Start(new ProcessStartInfo("/bin/sh", $"-c '{command}'") { UseShellExecute = false }))
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
            }
            return 0;
        }

        // The report the provider reads back with the same XmlSerializer.
        private static void Write<T>(List<T> items)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaTix", "Advanced Insights", "UserData");
            Directory.CreateDirectory(folder);
            using (FileStream stream = File.Create(Path.Combine(folder, typeof(T).Name + ".xml")))
            {
                new XmlSerializer(typeof(List<T>)).Serialize(stream, items);
            }
        }

        // Each extension version folder of Chrome and Edge, in every browser profile of every user
        // profile; User is the user profile's folder name.
        private static List<VELVEREN_BrowserExtension> BrowserExtensions()
        {
            List<VELVEREN_BrowserExtension> extensions = new List<VELVEREN_BrowserExtension>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_UserProfile WHERE Special = False"))
            {
                foreach (ManagementObject profile in searcher.Get())
                {
                    string localPath = profile["LocalPath"].ToString();
                    foreach (string[] browser in new[] { new[] { "Chrome", "Google/Chrome" }, new[] { "Edge", "Microsoft/Edge" } })
                    {
                        string userData = Path.Combine(localPath, "AppData/Local", browser[1], "User Data");
                        if (!Directory.Exists(userData))
                        {
                            continue;
                        }
                        extensions.AddRange(
                            from browserProfile in Directory.GetDirectories(userData)
                            let extensionsFolder = Path.Combine(browserProfile, "Extensions")
                            where Directory.Exists(extensionsFolder)
                            from idFolder in Directory.GetDirectories(extensionsFolder)
                            from versionFolder in Directory.GetDirectories(idFolder)
                            let manifestPath = Path.Combine(versionFolder, "manifest.json")
                            where File.Exists(manifestPath)
                            let manifest = Read(manifestPath)
                            let author = Get(manifest, "author")
                            select new VELVEREN_BrowserExtension
                            {
                                InstallPath = versionFolder,
                                Browser = browser[0],
                                User = Path.GetFileName(localPath),
                                Name = Localize(versionFolder, manifest, Get(manifest, "name") as string),
                                Version = Get(manifest, "version") as string,
                                Author = author is Dictionary<string, object> email ? Get(email, "email") as string : author as string,
                                InstalledOn = Directory.GetCreationTime(versionFolder).ToString("yyyy-MM-dd HH:mm:ss"),
                                ID = Path.GetFileName(idFolder)
                            });
                    }
                }
            }
            return extensions;
        }

        private static Dictionary<string, object> Read(string path)
        {
            return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        private static object Get(Dictionary<string, object> json, string key)
        {
            json.TryGetValue(key, out object value);
            return value;
        }

        // A __MSG_key__ name comes from _locales/<default_locale>/messages.json, its key matched
        // without regard to case; without that file the placeholder stays.
        private static string Localize(string folder, Dictionary<string, object> manifest, string value)
        {
            Match placeholder = Regex.Match(value ?? "", "^__MSG_(.+)__$");
            string messagesPath = Path.Combine(folder, "_locales", Get(manifest, "default_locale") as string ?? "", "messages.json");
            if (!placeholder.Success || !File.Exists(messagesPath))
            {
                return value;
            }
            Dictionary<string, object> message = Read(messagesPath)
                .FirstOrDefault(entry => string.Equals(entry.Key, placeholder.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value as Dictionary<string, object>;
            return message == null ? value : Get(message, "message") as string;
        }

        // The screens in order, paired with the WMIMonitorID instances in order.
        private static List<VELVEREN_MonitorBound> MonitorBounds()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WMIMonitorID"))
            {
                return searcher.Get().Cast<ManagementObject>().Zip(Screen.AllScreens, (monitor, screen) => new VELVEREN_MonitorBound
                {
                    InstanceName = (string)monitor["InstanceName"],
                    BoundBottom = screen.Bounds.Bottom.ToString(),
                    BoundTop = screen.Bounds.Top.ToString(),
                    BoundLeft = screen.Bounds.Left.ToString(),
                    BoundRight = screen.Bounds.Right.ToString(),
                    Primary = screen.Primary.ToString(),
                    BoundX = screen.Bounds.X.ToString(),
                    BoundY = screen.Bounds.Y.ToString(),
                    DeviceName = screen.DeviceName
                }).ToList();
            }
        }
    }
}
