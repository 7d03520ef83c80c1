/*
 * Publishes each wireless interface as a WMI instance built from the text of netsh wlan show
 * interfaces. Enumerate runs that command through cmd.exe, splits the output into one block per
 * interface and hands each block to ParseWifiInterfaceInfo, which turns labelled lines into a
 * dictionary keyed by field name. Every property except DriverVersion is a lookup in that
 * dictionary, so the property keys must match the parser's labels exactly. DriverVersion instead
 * queries WMI, on each read, for the signed driver whose device name equals the parsed
 * description. GetInstance repeats the whole enumeration and picks the interface by GUID.
 */
using AdvancedInsightsWMIProv.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Text.RegularExpressions;

namespace AdvancedInsightsWMIProv.ManagementClasses
{
    [ManagementEntity]
    public class VELVEREN_WifiInterface
    {

        /// <summary>
        /// Field names from the netsh output mapped to their trimmed values; a field absent from
        /// the output has no entry, and its property reads as null.
        /// </summary>
        private readonly Dictionary<string, string> interfaceInfo;
        
        /// <summary>
        /// The dictionary holds one interface's netsh fields; property lookups depend on it holding
        /// the parsed field names.
        /// </summary>
        public VELVEREN_WifiInterface
        (
            [ManagementName("Guid")] Dictionary<string, string> wifiInterface

        )
        {
            interfaceInfo = wifiInterface;
        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that GUID, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_WifiInterface GetInstance([ManagementName("Guid")] string guid)
        {
            return Helper.ManagementKeys.Find<VELVEREN_WifiInterface>(Enumerate(), instance => instance.GUID, guid);
        }

        [ManagementKey]
        public string GUID
        {
            get 
            {
                // The key comes from netsh text, so an interface whose block has no GUID line gets
                // a null key.
                if (interfaceInfo.TryGetValue("GUID", out string guid))
                {
                    return guid;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string Description
        {
            get
            {
                if (interfaceInfo.TryGetValue("Description", out string description))
                {
                    return description;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string PhysicalAddress
        {
            get
            {
                if (interfaceInfo.TryGetValue("Physical address", out string mac))
                {
                    return mac;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string SSID
        {
            get 
            {
                if (interfaceInfo.TryGetValue("SSID", out string ssid))
                {
                    return ssid;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string RadioType
        {
            get
            {
                if (interfaceInfo.TryGetValue("Radio type", out string radioType))
                {
                    return radioType;
                }
                else return null;
            }
        }
        [ManagementProbe]
        public string Authentication
        {
            get
            {
                if (interfaceInfo.TryGetValue("Authentication", out string auth))
                {
                    return auth;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string Cipher
        {
            get
            {
                if (interfaceInfo.TryGetValue("Cipher", out string cipher))
                {
                    return cipher;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string ConnectionMode
        {
            get
            {
                if (interfaceInfo.TryGetValue("Connection mode", out string connectionMode))
                {
                    return connectionMode;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string Band
        {
            get
            {
                if (interfaceInfo.TryGetValue("Band", out string band))
                {
                    return band;
                }
                else return null;
            }
        }

        [ManagementProbe]
        public string Channel
        {
            get
            {
                if (interfaceInfo.TryGetValue("Channel", out string channel))
                {
                    return channel;
                }
                else return null;
            }
        }
        [ManagementProbe]
        public string Signal
        {
            get
            {
                if (interfaceInfo.TryGetValue("Signal", out string signal))
                {
                    return signal;
                }
                else return null;
            }
        }
        [ManagementProbe]
        public string State
        {
            get
            {
                if (interfaceInfo.TryGetValue("State", out string state))
                {
                    return state;
                }
                else return null;
            }
        }
        [ManagementProbe]
        public string DriverVersion
        {
            get
            {
                // Backslashes are doubled first and quotes get a backslash afterwards, so the
                // quote's new backslash is not doubled again; a description of it's becomes it\'s
                // in the WQL literal.
                string deviceName = this.Description?.Replace("\\", "\\\\").Replace("'", "\\'");
                // A null description leaves an empty literal in the query.
                string query = $"SELECT * FROM Win32_PnPSignedDriver WHERE DeviceName = '{deviceName}'";
                using (var WmiQuery = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection drivers = WmiQuery.Get())
                {
                    // When several drivers share the name only the first one returned is used;
                    // none gives null.
                    ManagementObject driver = drivers.Cast<ManagementObject>().FirstOrDefault();
                    return driver?["DriverVersion"] as string;
                }
            }
        }

        [ManagementEnumerator]
        public static IEnumerable Enumerate()
        {
            // Instances are added only after their block parses, and the catch falls through to
            // return whatever was built.
            List<VELVEREN_WifiInterface> WifiInterfaceList = new List<VELVEREN_WifiInterface>();
            try
            {
                CMLogEntryWriter.WriteCMLogEntry($"****************************** {nameof(VELVEREN_WifiInterface)}", "1");
                string output;
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "cmd.exe";
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.StandardInput.WriteLine("netsh wlan show interfaces");
                    process.StandardInput.Flush();
                    // Closing standard input ends cmd after the one command, so ReadToEnd below
                    // reaches the end of the stream.
                    process.StandardInput.Close();
                    // Output is read fully before WaitForExit, so a full output pipe cannot stall
                    // the child while this thread waits.
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    
                }

                // With one interface the whole output is a single block; otherwise it is split on
                // the Name label, and the chunk before the first label becomes a block too. The
                // separator must match the output's padding character for character.
                var interfaces = output.Contains("There is 1 interface on the system") ? new string[] { output } : output.Split(new[] { "Name                   :" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string wifiInterface in interfaces)
                {
                    Dictionary<string, string> parsedInterfaceInfo = ParseWifiInterfaceInfo(wifiInterface);
                    // Blocks without any recognised label, such as header text, produce no
                    // instance.
                    if (parsedInterfaceInfo.Count > 0)
                    {
                        WifiInterfaceList.Add(new VELVEREN_WifiInterface(parsedInterfaceInfo));
                    }
                }

            }
            catch (Exception ex)
            {
                CMLogEntryWriter.WriteCMLogEntry($"Error: {ex.Message} | Stack Trace: {ex.StackTrace}", "3");
            }

            CMLogEntryWriter.FinishLog(WifiInterfaceList.Count);

            return WifiInterfaceList;
        }

        private static Dictionary<string, string> ParseWifiInterfaceInfo(string output)
        {
            string[] lookupArray =
            {
                "Description", "GUID", "Physical address", "Interface type", "State", "SSID",
                "BSSID", "Network type", "Radio type", "Authentication", "Cipher", "Connection mode",
                "Band","Channel","Signal","Profile"
            };


            var interfaceInfo = new Dictionary<string, string>();

            foreach (string lookup in lookupArray)
            {
                // Since . excludes newlines, the captured value runs to the line end, and Trim
                // removes the carriage return and padding, so "State                  : connected"
                // gives State = connected.
                Regex regex = new Regex(lookup + @"\s*:\s*(.*)");
                // Only the first match in the block is kept, so each label adds at most one entry
                // and Add never sees a duplicate key.
                Match match = regex.Match(output);
                if (match.Success)
                {
                    interfaceInfo.Add(lookup, match.Groups[1].Value.Trim());
                }
            }

            return interfaceInfo;
        }
    }
}
