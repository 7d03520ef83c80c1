/*
 * Maps registry keys into typed objects or dictionaries, and runs REG.exe to load or unload a
 * user's hive under HKEY_USERS so keys in it can be read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AdvancedInsightsWMIProv.Helper
{
    internal static class RegistryMapper
    {
        /// <summary>
        /// Each public property of T whose name equals a value name, with exact case, gets that
        /// value's string form, so such properties must be strings; values with no matching
        /// property are ignored.
        /// </summary>
        public static T KeyToObject<T>(RegistryKey key) where T : new()
        {
            T obj = new T();

            string[] valueNames = key.GetValueNames();

            PropertyInfo[] properties = typeof(T).GetProperties();
            foreach (var prop in properties)
            {
                if (valueNames.Contains(prop.Name))
                {
                    prop.SetValue(obj, key.GetValue(prop.Name).ToString());
                }
            }

            return obj;
        }

        public static Dictionary<string, string> KeyToDictionary(RegistryKey key)
        {
            var attributes = new Dictionary<string, string>();

            if (key != null)
            {
                var valueNames = key.GetValueNames();

                foreach (var valueName in valueNames)
                {

                    // Only string-typed values are kept, so numeric and binary values are skipped;
                    // a null key yields an empty dictionary.
                    if (key.GetValue(valueName) is string value)
                    {
                        attributes[valueName] = value;
                    }
                }
            }

            return attributes;
        }

        public static void HiveLoader(string action, string sid, [Optional] string path)
        {
            // For LOAD, C:\Users\a becomes "C:\Users\a\NTUSER.DAT" in quotes, while UNLOAD passes
            // no path; WaitForExit below makes the hive ready before the caller opens keys in it.
            path = string.IsNullOrEmpty(path)? null : "\"" + path + "\\NTUSER.DAT\"";
            using (Process regLoad = new Process())
            {
                regLoad.StartInfo.FileName = "REG.exe";
                regLoad.StartInfo.Arguments = $"{action} HKU\\{sid} {path}";
                regLoad.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                regLoad.StartInfo.UseShellExecute = false;
                regLoad.StartInfo.CreateNoWindow = true;
                regLoad.Start();
                regLoad.WaitForExit();
            }
        }
    }
}
