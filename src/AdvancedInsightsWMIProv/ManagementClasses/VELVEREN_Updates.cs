/*
 * Publishes each update returned by a Windows Update Agent search as a WMI instance keyed by its
 * update ID. Enumerate first loads install events from the System event log into the static
 * GlobalUpdateEvents list. It then makes sure the service ID its log messages call Microsoft
 * Update is registered with Automatic Updates, registering it for this run and removing it
 * afterwards when needed. Next it searches that service, or a fallback ID, for installed and
 * missing updates. Most probes read the wrapped IUpdate on demand; InstalledOn looks in the shared
 * event list first and then queries Win32_QuickFixEngineering, so it depends on Enumerate having
 * filled that list.
 */
using AdvancedInsightsWMIProv.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Instrumentation;
using System.Xml;

namespace AdvancedInsightsWMIProv.ManagementClasses
{


    [ManagementEntity]
    public class VELVEREN_Updates
    {
        /// <summary>
        /// The Windows Update Agent update this instance wraps; all probes except DetectionDate and
        /// Service read it.
        /// </summary>
        private readonly WUApiLib.IUpdate mUpdate;


        /// <summary>
        /// One install event taken from the System log by getUpdateEvents; InstalledOn holds the
        /// event time as text.
        /// </summary>
        public class EventData
        {
            public string UpdateTitle { get; set; }
            public string UpdateGuid { get; set; }
            public string InstalledOn { get; set; }
        }
        public static class GlobalUpdateEvents
        {
            /// <summary>
            /// Shared by all instances and scanned on each InstalledOn read; Enumerate fills it
            /// before any instance is created.
            /// </summary>
            public static List<EventData> Events = new List<EventData>();
        }



        /// <summary>
        /// For UpdateID
        /// </summary>
        /// <param name="mUpdate"></param>
        public VELVEREN_Updates([ManagementName("UpdateId")] WUApiLib.IUpdate mUpdate)
		{

            this.mUpdate = mUpdate;
        }

        /// <summary>
        /// Gets one instance by its key, as the host does for a get: the instance that Enumerate
        /// builds for that UpdateId, or null when there is none.
        /// </summary>
        [ManagementBind]
        public static VELVEREN_Updates GetInstance([ManagementName("UpdateId")] string updateId)
        {
            // Each get repeats the full online search through Enumerate, then picks the instance
            // whose UpdateId equals the key.
            return Helper.ManagementKeys.Find<VELVEREN_Updates>(Enumerate(), instance => instance.UpdateId, updateId);
        }


        /// <summary>
        /// Renders Update Identifier (GUID) from WUApiLib.IUpdate class
        /// </summary>
        [ManagementKey]
        public string UpdateId
        {
            // getUpdateEvents strips braces from event GUIDs before they are compared with this
            // value.
            get { return mUpdate.Identity.UpdateID; }
        }






        [ManagementProbe]
        public string Status
        {
            get
            {
                // Reflects IsInstalled at read time; any update not installed is reported as
                // "Missing".
                if (mUpdate.IsInstalled)
                {
                    return "Installed";
                    
                }
                return "Missing";
            }
        }


        [ManagementProbe]
        public string ArticleId
        {
            get
            {
                // Only the first KB article ID is reported, and the same first ID drives the
                // hotfix lookup in InstalledOn.
                if (mUpdate.KBArticleIDs.Count > 0)
                {
                    return mUpdate.KBArticleIDs[0].ToString();
                }
                return null;
            }
        }

        [ManagementProbe]
        public string Classification
        {
            get
            {
                // Keeps only categories whose Type is UpdateClassification and joins their names
                // with "/"; with none it returns an empty string, not null.
                IEnumerable<string> categories = mUpdate.Categories.Cast<WUApiLib.ICategory>()
                   .ToList()
                   .Where(c => c.Type == "UpdateClassification")
                   .Select(c => c.Name);


                return string.Join("/", categories);
            }
        }

        [ManagementProbe]
        public string Product
        {
            get
            {
                // Same filtering on Type Product; two product categories named A and B give "A/B".
                IEnumerable<string> categories = mUpdate.Categories.Cast<WUApiLib.ICategory>()
                    .ToList()
                    .Where(c => c.Type == "Product")
                    .Select(c => (c.Name));


                return string.Join("/", categories);
            }
        }


        [ManagementProbe]
        public string ProductID
        {
            get
            {
                // Uses the same Product filter and order as Product, so the Nth ID lines up with
                // the Nth name.
                IEnumerable<string> categories = mUpdate.Categories.Cast<WUApiLib.ICategory>()
                   .ToList()
                   .Where(c => c.Type == "Product")
                   .Select(c => (c.CategoryID));


                return string.Join("/", categories);
            }
        }



        [ManagementProbe]
        public string Title
        {
            get
            {
                return mUpdate.Title;
            }
        }

        [ManagementProbe]
        public string DetectionDate
        {
            get
            {
                // This is the local clock at the moment the probe is read, not a time reported by
                // the update agent.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        [ManagementProbe]
        public string InstalledOn
        {
            get
            {

                // The loop only checks whether any event matches; the value returned is the latest
                // time among all matching events, so an update installed twice reports its last
                // install. The stored text is parsed back with the current culture, the same one
                // that wrote it.
                foreach (EventData upd in GlobalUpdateEvents.Events)
                {
                    if (mUpdate.Identity.UpdateID == upd.UpdateGuid)
                    {
                        DateTime installedDate = (GlobalUpdateEvents.Events.Where(e => e.UpdateGuid == mUpdate.Identity.UpdateID).Select(e => System.DateTime.Parse(e.InstalledOn)).Max());
                        return installedDate.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

                // Fallback when no event matches: looks up Win32_QuickFixEngineering by HotFixID
                // "KB" plus the first article ID, so 5001234 gives KB5001234.
                if (mUpdate.KBArticleIDs.Count > 0)
                {

                    using (ManagementObjectSearcher osearch = new ManagementObjectSearcher(@"\\.\root\cimv2", "SELECT * FROM Win32_QuickFixEngineering WHERE HotFixID='KB" + mUpdate.KBArticleIDs[0] + "'"))
                    using (ManagementObjectCollection results = osearch.Get())
                    {
                        ManagementObject result = results.Cast<ManagementObject>().FirstOrDefault();
                        if (result != null)
                        {
                            // A hotfix with an empty InstalledOn gives no date.
                            return result.GetPropertyValue("InstalledOn")?.ToString();
                        }
                    }

                }
                // Null when neither the events nor the hotfix list know the update.
                return null;
            }


        }


        [ManagementProbe]
        public string DatePosted
        {
            get
            {
                // HH gives a 24-hour clock, so 2 PM prints as 14.
                return mUpdate.LastDeploymentChangeTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }


        /// <summary>
        /// Set by Enumerate to "MU" or "WU" according to the service that was searched.
        /// </summary>
        [ManagementProbe]
        public string Service { get; set; }






        /// <summary>
        /// Main Enumerator for Updates
        /// </summary>
        /// <returns>
        /// Returns a IEnumerable object containing VELVEREN_Updates objects.
        /// </returns>
        [ManagementEnumerator]
		public static IEnumerable Enumerate()
		{
            // Returned on every path; after a failure it still holds the updates added before it.
            List<VELVEREN_Updates> updates = new List<VELVEREN_Updates>();


            // Set true only when this run registers the service itself, so the removal below never
            // unregisters a service that was already present.
            bool disableUpdateAfterScan = false;


            //Set up Update Manager Object
            WUApiLib.UpdateServiceManager serviceManager = new WUApiLib.UpdateServiceManager();


            try
            {
                CMLogEntryWriter.WriteCMLogEntry("****************************** VELVEREN_Updates" , "1");

                // Loads the install events before the search, because the InstalledOn probes read
                // this list. Each run replaces the last run's events; an unreadable log gives none.
                GlobalUpdateEvents.Events = getUpdateEvents() ?? new List<EventData>();

                bool enabledMU = false;
                //Enable Microsoft Update if not enabled

                foreach (WUApiLib.IUpdateService service in serviceManager.Services)
                {
                    // The service counts as enabled only when it is both present and registered
                    // with Automatic Updates.
                    if (service.ServiceID == "7971f918-a847-4430-9279-4a52d1efe18d" && service.IsRegisteredWithAU == true)
                    {
                        CMLogEntryWriter.WriteCMLogEntry("Microsoft Update: Already Enabled", "1");
                        enabledMU = true;
                    }
                }



                if (!enabledMU)
                {
                    try
                    {

                        // Tries to register the service; on success it is also marked for removal
                        // after the scan. On failure the error is logged and the search falls back
                        // to the other service ID.
                        serviceManager.AddService2("7971f918-a847-4430-9279-4a52d1efe18d", (0x00000004 | 0x00000002 | 0x00000001), "");
                        enabledMU = true;
                        disableUpdateAfterScan = true;
                        CMLogEntryWriter.WriteCMLogEntry("Microsoft Update: Enabled", "1");
                    }
                    catch
                    {
                        CMLogEntryWriter.WriteCMLogEntry("Microsoft Update: Failed to Enable", "2");
                    }
                }





                WUApiLib.UpdateSession session = new WUApiLib.UpdateSession();

                WUApiLib.IUpdateSearcher searcher = session.CreateUpdateSearcher();

                // Online makes the search contact the service rather than use only locally cached
                // data.
                searcher.Online = true;

                string serviceCode;




                // The ServiceID chosen here follows enabledMU, and serviceCode tags every instance
                // with the source that was searched.
                if (enabledMU == true)
                {
                    searcher.ServiceID = "7971f918-a847-4430-9279-4a52d1efe18d";
                    serviceCode = "MU";
                }
                else
                {
                    searcher.ServiceID = "9482F4B4-E343-43B6-B170-9A65BC822C77";
                    serviceCode = "WU";
                }
                CMLogEntryWriter.WriteCMLogEntry("Service: " + serviceCode, "1");
                // ssOthers makes the search use the ServiceID set above instead of the default
                // server.
                searcher.ServerSelection = WUApiLib.ServerSelection.ssOthers;





                // Matching both IsInstalled values returns installed and missing updates in a
                // single search.
                var searchResult = searcher.Search("IsInstalled=0 OR IsInstalled=1");
                foreach (WUApiLib.IUpdate update in searchResult.Updates)
                {
                    updates.Add(new VELVEREN_Updates(update) { Service = serviceCode });
                }



                // The removal appears here and again in the catch, so a registration made by this
                // run is undone whether the search succeeds or fails.
                if (disableUpdateAfterScan)
                {
                    CMLogEntryWriter.WriteCMLogEntry("Redisabling Microsoft Update", "1");
                    serviceManager.RemoveService("7971f918-a847-4430-9279-4a52d1efe18d");
                }



            }
            catch (Exception e)
            {
                // Errors are logged with their stack trace; updates collected before the failure
                // are still returned.
                CMLogEntryWriter.WriteCMLogEntry("Error: " + e.Message + " | Stack Trace: " + e.StackTrace, "3");

                if (disableUpdateAfterScan)
                {
                    CMLogEntryWriter.WriteCMLogEntry("Redisabling Microsoft Update", "1");
                    serviceManager.RemoveService("7971f918-a847-4430-9279-4a52d1efe18d");
                }
            }

            CMLogEntryWriter.FinishLog(updates.Count);
            return updates;


        }




        /// <summary>
        /// Collects the events with ID 19 from the WindowsUpdateClient provider in the System log
        /// as EventData, or returns null when reading fails.
        /// </summary>
        public static List<EventData> getUpdateEvents()
        {
            List<EventData> installedUpdates = new List<EventData>();

            try
            {
                // The XPath filter is applied by the event log query itself, so only matching
                // records are read.
                var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName,
                    "*[System/Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and System/EventID=19]");

                using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                {


                    // Event XML uses a default namespace; XPath needs it bound to a prefix, here
                    // ns, or the paths below match nothing.
                    XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                    ns.AddNamespace("ns", "http://schemas.microsoft.com/win/2004/08/events/event");

                    System.Diagnostics.Eventing.Reader.EventRecord eventInstance = reader.ReadEvent();
                    while (eventInstance != null)
                    {

                        string xml = eventInstance.ToXml();
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml);

                        XmlNode upd_title = doc.SelectSingleNode("/ns:Event/ns:EventData/ns:Data[@Name='updateTitle']", ns);
                        XmlNode upd_guid = doc.SelectSingleNode("/ns:Event/ns:EventData/ns:Data[@Name='updateGuid']", ns);

                        // Strips braces so the GUID compares equal to the update's UpdateID, e.g.
                        // "{A1}" becomes "A1".
                        string upd_guidText = upd_guid.InnerText.Replace("{", "").Replace("}", "");

                        // TimeCreated is written in the current culture's default format, and
                        // InstalledOn parses it back the same way.
                        string upd_installedDate = eventInstance.TimeCreated.ToString();
                        installedUpdates.Add(new EventData { UpdateGuid = upd_guidText, UpdateTitle = upd_title.InnerText, InstalledOn = upd_installedDate });
                        eventInstance = reader.ReadEvent();
                    }



                }
                return installedUpdates;
            }
            catch (Exception er)
            {
                CMLogEntryWriter.WriteCMLogEntry("Failed to collect Update install events from Event Log: " + er.Message, "2");

                // Null signals failure; Enumerate replaces it with an empty list, so InstalledOn
                // falls back to the hotfix query.
                return null;
            }
        }



    }
}
