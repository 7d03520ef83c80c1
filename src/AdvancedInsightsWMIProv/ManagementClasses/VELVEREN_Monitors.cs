/*
 * Publishes each monitor listed by the WMI class WMIMonitorID as an instance keyed by
 * InstanceName. Enumerate runs a user-session inventory for screen bounds, then wraps each
 * WMIMonitorID row, and the constructor also loads that monitor's listed source modes. Identity
 * probes decode character arrays from the wrapped row. Size and connection probes run a fresh
 * root\WMI query by InstanceName on every read. The resolution probes take maxima over the loaded
 * modes. Bound properties are plain settable values that Enumerate fills from the matching report
 * record.
 */
using AdvancedInsightsWMIProv.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;


namespace AdvancedInsightsWMIProv.ManagementClasses {

    /// <summary>
    /// VELVEREN Monitors
    /// </summary>
    [ManagementEntity]
    public class VELVEREN_Monitors
    {
        /// <summary>
        /// WMIMonitorID row passed in by Enumerate; ManufactureYear, Model, SerialNumber and
        /// Manufacturer read its properties directly on each access.
        /// </summary>
        private readonly ManagementObject monitor;
        /// <summary>
        /// Read once from the row; it is the WMI key and the filter value for every per-monitor
        /// query in this class.
        /// </summary>
        private readonly string instanceName;
        /// <summary>
        /// MonitorSourceModes embedded objects of this monitor, loaded once by the constructor and
        /// shared by both resolution probes.
        /// </summary>
        private readonly ManagementBaseObject[] monitorSourceModesArray;

        /// <summary>
        /// For monitor
        /// </summary>
        /// <param name="obj"></param>
        public VELVEREN_Monitors([ManagementName("InstanceName")] ManagementObject obj)
        {
            monitor = obj;
            instanceName = monitor.GetPropertyValue("InstanceName").ToString();


            // WQL string literals treat a backslash as an escape character, so each backslash in
            // the instance name is doubled, e.g. A\B is sent as A\\B; without it the WHERE clause
            // would not match the stored name. Every per-monitor query below repeats this
            // escaping.
            using (var searcher = new ManagementObjectSearcher(@"\\.\root\WMI", "SELECT * FROM WmiMonitorListedSupportedSourceModes WHERE InstanceName='" + instanceName.Replace(@"\", @"\\") + "'"))
            {   
                // Only the first matching row is used.
                var mObject = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                // A monitor with no listed source modes keeps a null array and no resolution.
                this.monitorSourceModesArray = (ManagementBaseObject[])mObject?.GetPropertyValue("MonitorSourceModes");
            }

        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that InstanceName, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_Monitors GetInstance([ManagementName("InstanceName")] string instanceName)
        {
            // Each get re-runs Enumerate in full, including the user-session bounds inventory,
            // then picks the instance whose InstanceName equals the key.
            return Helper.ManagementKeys.Find<VELVEREN_Monitors>(Enumerate(), instance => instance.InstanceName, instanceName);
        }


        /// <summary>
        /// Key for WMI
        /// </summary>
        [ManagementKey]
        public string InstanceName
        {
            get { return instanceName; }
        }


        /// <summary>
        /// Returns Manufacture year
        /// </summary>
        [ManagementProbe]
        public string ManufactureYear
        {
            get {
                string year = monitor.GetPropertyValue("YearOfManufacture").ToString();
                if (string.IsNullOrEmpty(year))
                {
                    return null;
                }
                try
                {
                    int yearInt;
                    Int32.TryParse(year, out yearInt);
                    int yearNow = DateTime.Now.Year;
                    // A year later than DateTime.Now.Year is reported as null; otherwise the
                    // property's original text is returned unchanged.
                    if (yearInt <= yearNow) return year;
                }
                catch
                {
                    return null;
                }
                return null;			
			}
        }

        /// <summary>
        /// Returns Model of Monitor
        /// </summary>
        [ManagementProbe]
        public string Model
        {
            get
            {
                // UserFriendlyName arrives as an array of 16-bit values, one character per
                // element, padded with zeros; a missing or differently typed value becomes null
                // through the as cast.
                var val = monitor.GetPropertyValue("UserFriendlyName") as ushort[];
                if (val == null)
                {
                    return null;
                }
                // BitConverter.GetBytes turns each ushort into two bytes in machine order, so on a
                // little-endian machine the element 77 becomes bytes 77, 0; ASCII decoding then
                // gives "M" followed by a NUL, which the Replace strips. Values above 127 decode
                // as '?'.
                byte[] bytes = val.SelectMany(BitConverter.GetBytes).ToArray();

                string monitorname = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

                // A name whose whole text is "0" is reported as no name.
                if (monitorname == "0")
                    return null;

                return monitorname;
            }
        }


        /// <summary>
        /// Returns the Serial Number of Monitor
        /// </summary>
        [ManagementProbe]
        public string SerialNumber
        {
            get
            {


                // Same decoding as Model: each 16-bit element becomes two bytes, is read as ASCII
                // and has its NUL padding removed.
                byte[] bytes = (monitor.GetPropertyValue("SerialNumberID") as ushort[]).SelectMany(BitConverter.GetBytes).ToArray();
                string serial = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

                // As with Model, the text "0" is treated as no serial number.
                if (serial == "0")
                    return null;
                return serial;
            }
        }

        /// <summary>
        /// CM Width of Monitor
        /// </summary>
        [ManagementProbe]
        public string CMWidth
        {
            get
            {
                double CM_width;
                // Runs a new WmiMonitorBasicDisplayParams query on every read, so the value is
                // live rather than stored with the instance.
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\WMI", "SELECT * FROM WmiMonitorBasicDisplayParams WHERE InstanceName='" + instanceName.Replace(@"\", @"\\") + "'"))
                {
                    // An integer such as 53 converted to double prints without decimals, so the
                    // probe returns "53".
                    CM_width = Convert.ToDouble(searcher.Get().Cast<ManagementObject>().FirstOrDefault().GetPropertyValue("MaxHorizontalImageSize"));
                }
                return CM_width.ToString();
            }
        }

        /// <summary>
        /// CM Height of Monitor
        /// </summary>
        [ManagementProbe]
        public string CMHeight
        {
            get
            {
                double CM_height;
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\WMI", "SELECT * FROM WmiMonitorBasicDisplayParams WHERE InstanceName='" + instanceName.Replace(@"\", @"\\") + "'"))
                {
                    // Same query and formatting as CMWidth, reading MaxVerticalImageSize instead.
                    CM_height = Convert.ToDouble(searcher.Get().Cast<ManagementObject>().FirstOrDefault().GetPropertyValue("MaxVerticalImageSize"));
                }
                return CM_height.ToString();
            }
        }

        /// <summary>
        /// Returns the Manufacturer of Monitor
        /// </summary>
        [ManagementProbe]
        public string Manufacturer
        {
            get
            {

                // The table is rebuilt on each read; Dictionary.Add throws on a duplicate key, so
                // every code added here must be unique. Lookups are case-sensitive, and several
                // codes map to the same name.
                Dictionary<String, String> manuList = new Dictionary<string, string>();
                manuList.Add("AAC", "AcerView");
                manuList.Add("ACR", "Acer");
                manuList.Add("ACI", "Asus");
                manuList.Add("AOC", "AOC");
                manuList.Add("AIC", "AG Neovo");
                manuList.Add("APP", "Apple");
                manuList.Add("AST", "AST Research");
                manuList.Add("AUO", "Asus");
                manuList.Add("BNQ", "BenQ");
                manuList.Add("CMO", "Acer");
                manuList.Add("CPL", "Compal");
                manuList.Add("CPQ", "Compaq");
                manuList.Add("CPT", "Chunghwa Pciture Tubes, Ltd.");
                manuList.Add("CTX", "CTX");
                manuList.Add("DEC", "DEC");
                manuList.Add("DEL", "Dell");
                manuList.Add("DPC", "Delta");
                manuList.Add("DWE", "Daewoo");
                manuList.Add("EIZ", "EIZO");
                manuList.Add("ELS", "ELSA");
                manuList.Add("ENC", "EIZO");
                manuList.Add("EPI", "Envision");
                manuList.Add("FCM", "Funai");
                manuList.Add("FUJ", "Fujitsu");
                manuList.Add("FUS", "Fujitsu-Siemens");
                manuList.Add("GSM", "LG Electronics");
                manuList.Add("GWY", "Gateway 2000");
                manuList.Add("HEI", "Hyundai");
                manuList.Add("HIT", "Hyundai");
                manuList.Add("HSL", "Hansol");
                manuList.Add("HTC", "Hitachi/Nissei");
                manuList.Add("HWP", "HP");
                manuList.Add("HPN", "HP");
                manuList.Add("IBM", "IBM");
                manuList.Add("ICL", "Fujitsu ICL");
                manuList.Add("IVM", "Iiyama");
                manuList.Add("KDS", "Korea Data Systems");
                manuList.Add("LEN", "Lenovo");
                manuList.Add("LGD", "Asus");
                manuList.Add("LPL", "Fujitsu");
                manuList.Add("MAX", "Belinea");
                manuList.Add("MEI", "Panasonic");
                manuList.Add("MEL", "Mitsubishi Electronics");
                manuList.Add("MS_", "Panasonic");
                manuList.Add("NAN", "Nanao");
                manuList.Add("NEC", "NEC");
                manuList.Add("NOK", "Nokia Data");
                manuList.Add("NVD", "Fujitsu");
                manuList.Add("OPT", "Optoma");
                manuList.Add("PHL", "Philips");
                manuList.Add("REL", "Relisys");
                manuList.Add("SAN", "Samsung");
                manuList.Add("SAM", "Samsung");
                manuList.Add("SBI", "Smarttech");
                manuList.Add("SGI", "SGI");
                manuList.Add("SNY", "Sony");
                manuList.Add("SRC", "Shamrock");
                manuList.Add("SUN", "Sun Microsystems");
                manuList.Add("SEC", "Hewlett-Packard");
                manuList.Add("TAT", "Tatung");
                manuList.Add("TOS", "Toshiba");
                manuList.Add("TSB", "Toshiba");
                manuList.Add("VSC", "ViewSonic");
                manuList.Add("VES", "Hitachi");
                manuList.Add("ZCM", "Zenith");
                manuList.Add("UNK", "Unknown");
                manuList.Add("_YV", "Fujitsu");


                // ManufacturerName is held as 16-bit characters and decoded exactly as in Model
                // before being used as the lookup key.
                var val = monitor.GetPropertyValue("ManufacturerName") as ushort[];
                byte[] bytes = val.SelectMany(BitConverter.GetBytes).ToArray();
                string manu = System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", "");

                string manufacturer;
                // An unlisted code leaves manufacturer null, so the probe returns null; a decoded
                // "ABC", for example, has no entry.
                manuList.TryGetValue(manu, out manufacturer);
                return manufacturer;
                
            }
        }

        /// <summary>
        /// Returns the Connection Type of Monitor
        /// </summary>
        [ManagementProbe]
        public string ConnectionType
        {
            get
            {
                // Keys are the decimal text of VideoOutputTechnology, compared as strings; 7 has
                // no entry, and both 16 and 2147483648 map to the same name.
                Dictionary<String, String> connList = new Dictionary<string, string>();
                connList.Add("-2", "Unknown");
                connList.Add("-1", "Unknown");
                connList.Add("0", "VGA");
                connList.Add("1", "S-Video");
                connList.Add("2", "Composite");
                connList.Add("3", "Component");
                connList.Add("4", "DVI");
                connList.Add("5", "HDMI");
                connList.Add("6", "LVDS");
                connList.Add("8", "D-Jpn");
                connList.Add("9", "SDI");
                connList.Add("10", "DisplayPort (external)");
                connList.Add("11", "DisplayPort (internal)");
                connList.Add("12", "UDI");
                connList.Add("13", "UDI (embedded)");
                connList.Add("14", "SDTV dongle");
                connList.Add("15", "Miracast");
                connList.Add("16", "Internal Display");
                connList.Add("2147483648", "Internal Display");
                
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\WMI", "SELECT * FROM WmiMonitorConnectionParams WHERE InstanceName='" + instanceName.Replace(@"\", @"\\") + "'"))
                {
                    var mObject = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    // The number is turned into text only so it can be looked up; any value
                    // missing from the table returns null.
                    var val = mObject.GetPropertyValue("VideoOutputTechnology").ToString();
                    string connectionType;
                    connList.TryGetValue(val, out connectionType);
                    return connectionType;
                }                
            }
        }



        /// <summary>
        /// Returns the Inch size for Monitor
        /// </summary>
        [ManagementProbe]
        public string InchSize
        {
            get
            {

                double cm_height;
                double cm_width;
                using (var searcher = new ManagementObjectSearcher(@"\\.\root\WMI", "SELECT * FROM WmiMonitorBasicDisplayParams WHERE InstanceName='" + instanceName.Replace(@"\", @"\\") + "'"))
                {
                    // Both dimensions come from the same freshly queried row.
                    var mObject = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    cm_height = Convert.ToDouble(mObject.GetPropertyValue("MaxVerticalImageSize"));
                    cm_width = Convert.ToDouble(mObject.GetPropertyValue("MaxHorizontalImageSize"));
                }
                
                // Converts centimetres to inches, takes the diagonal with Pythagoras and rounds it
                // to one decimal. For a 53 × 30 cm image: width 20.87 in, height 11.81 in, squares
                // 435.39 + 139.50 = 574.89, root 23.98, rounded to 24.0, which double.ToString
                // prints as "24".
                double inchesPerCentimetre = 0.3937;
                double height = cm_height * inchesPerCentimetre;
                double width = cm_width * inchesPerCentimetre;
                double a_2 = height * height;
                double b_2 = width * width;
                double c_2 = a_2 + b_2;
                double c = Math.Sqrt(c_2);
                c = (Math.Round(c, 1));
                // ToString uses the current culture, so the decimal separator may be a comma, e.g.
                // "23,8".
                return c.ToString();
               

            }
        }

        /// <summary>
        /// Returns Max Resolution Horizontal for Monitor
        /// </summary>
        [ManagementProbe]
        public string ResolutionHorizontal
        {
            get
            {
                // Converts every mode's horizontalactivepixels to UInt16 and returns the largest,
                // e.g. modes of 1920 and 2560 give "2560". The horizontal and vertical maxima are
                // taken separately, so they need not come from the same mode. An empty, non-null
                // array makes Max throw InvalidOperationException.
                return this.monitorSourceModesArray == null ? null : (from mode in this.monitorSourceModesArray.OfType<ManagementBaseObject>()
                        select Convert.ToUInt16(mode.GetPropertyValue("horizontalactivepixels")))
                            .Max().ToString();
            }
        }



        /// <summary>
        /// Returns Max Resolution Vertical
        /// </summary>
        [ManagementProbe]
        public string ResolutionVertical
        {
            get
            {
                // Same as ResolutionHorizontal over verticalactivepixels, e.g. modes of 1080 and
                // 1440 give "1440".
                return this.monitorSourceModesArray == null ? null : (from mode in this.monitorSourceModesArray.OfType<ManagementBaseObject>()
                        select Convert.ToUInt16(mode.GetPropertyValue("verticalactivepixels")))
                            .Max().ToString();


            }
        }


        /// <summary>
        /// BoundBottom through DeviceName have no logic of their own: Enumerate copies them from
        /// the report record whose InstanceName matches, and they stay null for any monitor without
        /// such a record.
        /// </summary>
        [ManagementProbe]
        public string BoundBottom { get; set; }

        [ManagementProbe]
        public string BoundTop { get; set; }

        [ManagementProbe]
        public string BoundLeft { get; set; }

        [ManagementProbe]
        public string BoundRight { get; set; }

        [ManagementProbe]
        public string Primary { get; set; }

        [ManagementProbe]
        public string BoundX { get; set; }

        [ManagementProbe]
        public string BoundY { get; set; }

        [ManagementProbe]
        public string DeviceName { get; set; }

        /// <summary>
        /// Main Enumerator of Monitors
        /// </summary>
        /// <returns></returns>
        [ManagementEnumerator]
        public static IEnumerable Enumerate()
        {
            // This list is returned on every path, so callers get an empty collection rather than
            // null on a virtual machine or after a failed scan.
            List<VELVEREN_Monitors> monitors = new List<VELVEREN_Monitors>();
            try
            {
                CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_Monitors" , "1");


                // On a virtual machine the empty list is returned at once, before FinishLog runs.
                if (ClientChecks.CheckForVM())
                {
                    return monitors;
                }


                // Runs the bounds inventory in the user session first, then reads back the XML
                // report it writes; with no report (nobody logged on) no monitor has bounds.
                UserSessionInterface.RunInventoryAsUser<VELVEREN_MonitorBound>(null, true);
                List<VELVEREN_MonitorBound> monitorBounds = UserSessionInterface.GetXMLReport<VELVEREN_MonitorBound>() ?? new List<VELVEREN_MonitorBound>();


                using (var searcher = new ManagementObjectSearcher(@"\\.\root\WMI", "SELECT * FROM WMIMonitorID"))
                {
                           

                    // Each WMIMonitorID row becomes one instance, and the constructor runs its own
                    // source-mode query for every monitor.
                    foreach (ManagementObject monitor in searcher.Get())
                        {


                        VELVEREN_Monitors wmiObj = new VELVEREN_Monitors(monitor);

                        // Matches on InstanceName with exact string comparison; when the report
                        // holds several records for one monitor, the first one wins.
                        VELVEREN_MonitorBound bounds = monitorBounds
                            .Where(x => x.InstanceName == (string)monitor.GetPropertyValue("InstanceName"))
                            .FirstOrDefault();

                        if (bounds != null)
                        {
                            wmiObj.BoundBottom = bounds.BoundBottom;
                            wmiObj.BoundLeft = bounds.BoundLeft;
                            wmiObj.BoundRight = bounds.BoundRight;
                            wmiObj.BoundTop = bounds.BoundTop;
                            wmiObj.BoundX = bounds.BoundX;
                            wmiObj.BoundY = bounds.BoundY;
                            wmiObj.Primary = bounds.Primary;
                            wmiObj.DeviceName = bounds.DeviceName;
                        }

                            // Monitors are added whether or not bounds were found.
                            monitors.Add(wmiObj);

                        }
                    
                }
            }
            catch (Exception e)
            {
                // The message text decides the log entry: one containing "Not supported" gets a
                // short note, while any other is logged with its message and stack trace. Either
                // way, monitors added before the exception are still returned.
                if (!e.Message.Contains("Not supported"))
                {
                    CMLogEntryWriter.WriteCMLogEntry("Error: " + e.Message + " | Stack Trace: " + e.StackTrace, "3");
                }
                else
                {
                    CMLogEntryWriter.WriteCMLogEntry("Device does not support monitors", "1");
                }
            }

            // FinishLog receives the number of monitors actually returned.
            CMLogEntryWriter.FinishLog(monitors.Count);
            return monitors;
        }
    }
}
