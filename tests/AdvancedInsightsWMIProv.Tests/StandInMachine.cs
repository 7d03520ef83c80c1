using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The stand-ins share one process-wide registry and log, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedInsightsWMIProv.Tests
{
    /// <summary>
    /// A test's own stand-in machine: a fresh $STANDIN_ROOT holding the WMI instances and files the
    /// test gives it. Mono reads MONO_REGISTRY_PATH once, so the registry (and the CM log directory
    /// it names) is one folder for the whole run; tests that write keys use names of their own.
    /// </summary>
    public class StandInMachine
    {
        public static readonly string RegistryRoot = Path.Combine(Path.GetTempPath(), "standin-registry-" + Guid.NewGuid().ToString("N"));

        // Where the provider's reports land (Mono's CommonApplicationData is /usr/share).
        public static readonly string UserData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaTix", "Advanced Insights", "UserData");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        private readonly XElement wmi = new XElement("wmi");

        static StandInMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryRoot);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\CCM\Logging\@Global"))
            {
                key.SetValue("LogDirectory", RegistryRoot);
            }
            // The user-session helper is the stand-in built beside the tests.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RallaTix\Inventory Extensions"))
            {
                key.SetValue("Path", Path.GetFullPath(Path.Combine(new Uri(typeof(StandInMachine).Assembly.CodeBase).LocalPath, "../../../../../../stubs/USessionInv/bin/Debug/net48")));
            }
        }

        public StandInMachine()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("STANDIN_ROOT", Root);
            File.Delete(LogFile);
            Wmi(@"root\cimv2", "Win32_ComputerSystem", new { Model = "Latitude 7420", DomainRole = (ushort)1 });
        }

        public static string LogFile => Path.Combine(RegistryRoot, "VELVERENInventory.log");

        public string Log => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

        /// <summary>
        /// Adds one instance of a class to wmi.xml, its properties typed from the object's: string,
        /// bool, ushort, uint..., arrays of them, and arrays of objects as embedded instances.
        /// </summary>
        public StandInMachine Wmi(string ns, string cls, object instance)
        {
            XElement nsElement = wmi.Elements().FirstOrDefault(e => (string)e.Attribute("name") == ns);
            if (nsElement == null)
            {
                wmi.Add(nsElement = new XElement("namespace", new XAttribute("name", ns)));
            }
            XElement classElement = nsElement.Elements().FirstOrDefault(e => (string)e.Attribute("name") == cls);
            if (classElement == null)
            {
                nsElement.Add(classElement = new XElement("class", new XAttribute("name", cls)));
            }
            if (instance != null)
            {
                classElement.Add(Instance(instance));
            }
            wmi.Save(Path.Combine(Root, "wmi.xml"));
            return this;
        }

        /// <summary>
        /// Replaces the one instance of a class, as for Win32_ComputerSystem.
        /// </summary>
        public StandInMachine Only(string ns, string cls, object instance)
        {
            wmi.Elements().Where(e => (string)e.Attribute("name") == ns).Elements().Where(e => (string)e.Attribute("name") == cls).Remove();
            return Wmi(ns, cls, instance);
        }

        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static XElement Instance(object instance)
        {
            return new XElement("instance", instance.GetType().GetProperties().Select(p => Property(p.Name, p.GetValue(instance))));
        }

        private static XElement Property(string name, object value)
        {
            XElement property = new XElement("property", new XAttribute("name", name));
            if (value is object[] instances)
            {
                property.Add(new XAttribute("type", "object[]"), instances.Select(Instance));
            }
            else if (value is Array array)
            {
                property.Add(new XAttribute("type", CimType(value.GetType().GetElementType()) + "[]"), array.Cast<object>().Select(v => new XElement("value", v)));
            }
            else
            {
                property.Add(new XAttribute("type", CimType(value.GetType())), value is bool flag ? (flag ? "true" : "false") : value);
            }
            return property;
        }

        private static string CimType(Type type)
        {
            return type == typeof(bool) ? "boolean" : type == typeof(ushort) ? "uint16" : type == typeof(uint) ? "uint32"
                : type == typeof(ulong) ? "uint64" : type == typeof(byte) ? "uint8" : type == typeof(int) ? "sint32" : "string";
        }
    }
}
