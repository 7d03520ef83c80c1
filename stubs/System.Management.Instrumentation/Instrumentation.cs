// Stand-in for the WMI.NET Provider Extensions: the attributes that mark a provider's classes and
// members, the assembly's WmiConfiguration, and DefaultManagementInstaller, which registers the
// [ManagementEntity] classes under HKLM\SOFTWARE\Microsoft\WBEM\StandIn\Classes for stubs/wmic.
using Microsoft.Win32;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace System.Management.Instrumentation
{
    public enum ManagementHostingModel
    {
        Decoupled,
        NetworkService,
        LocalService,
        LocalSystem
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class WmiConfigurationAttribute : Attribute
    {
        public WmiConfigurationAttribute(string scope)
        {
            Scope = scope;
        }

        public string Scope { get; }

        public ManagementHostingModel HostingModel { get; set; }
    }

    /// <summary>
    /// The library's ManagementEntityAttribute also has Name, External and Singleton properties;
    /// this one has none, so a class can carry it only bare, and the installer below registers each
    /// class under its CLR type name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ManagementEntityAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class ManagementBindAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ManagementEnumeratorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ManagementKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ManagementProbeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ManagementTaskAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class DefaultManagementInstaller : Installer
    {
        // Where the registrations are kept: one subkey a class, holding its namespace, type and
        // assembly path.
        public const string RegistrationKey = @"SOFTWARE\Microsoft\WBEM\StandIn\Classes";

        private bool uninstalling;

        // Mono's installutil /uninstall calls OnBeforeUninstall, then Install: the flag turns that
        // Install into the Uninstall it stands for.
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            uninstalling = true;
        }

        public override void Install(IDictionary stateSaver)
        {
            if (uninstalling)
            {
                Uninstall(stateSaver);
                return;
            }
            base.Install(stateSaver);
            Assembly assembly = GetType().Assembly;
            string scope = assembly.GetCustomAttribute<WmiConfigurationAttribute>()?.Scope ?? @"root\default";
            foreach (Type type in ManagementEntities(assembly))
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistrationKey + "\\" + type.Name))
                {
                    key.SetValue("Namespace", scope);
                    key.SetValue("Type", type.FullName);
                    key.SetValue("Assembly", assembly.Location);
                }
                Console.WriteLine($"Registered {scope}:{type.Name}");
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            foreach (Type type in ManagementEntities(GetType().Assembly))
            {
                Registry.LocalMachine.DeleteSubKeyTree(RegistrationKey + "\\" + type.Name, false);
                Console.WriteLine($"Unregistered {type.Name}");
            }
        }

        private static Type[] ManagementEntities(Assembly assembly)
        {
            return assembly.GetTypes().Where(type => type.IsDefined(typeof(ManagementEntityAttribute), false)).ToArray();
        }
    }
}
