// Stand-in for System.Diagnostics.Eventing.Reader (in Windows' System.Core, missing from Mono's):
// the log LOGNAME is $STANDIN_ROOT/winevt/LOGNAME.xml, the Event elements as `wevtutil qe LOGNAME
// /f:xml` prints them under one root element; a log with no file is empty.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        internal readonly string LogFile;
        internal readonly string Query;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            LogFile = pathType == PathType.LogName ? Path.Combine(Environment.GetEnvironmentVariable("STANDIN_ROOT"), "winevt", path + ".xml") : path;
            Query = query;
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly IEnumerator<XElement> events;

        public EventLogReader(EventLogQuery eventQuery)
        {
            IEnumerable<XElement> all = File.Exists(eventQuery.LogFile) ? XDocument.Load(eventQuery.LogFile).Root.Elements() : Enumerable.Empty<XElement>();
            events = all.Where(e => Matches(e, eventQuery.Query)).GetEnumerator();
        }

        public EventRecord ReadEvent()
        {
            return events.MoveNext() ? new EventRecord(events.Current) : null;
        }

        public void Dispose()
        {
            events.Dispose();
        }

        // The query names elements without a prefix, so it runs on a copy of the event whose
        // elements have lost their namespace, as the document's only element.
        private static bool Matches(XElement e, string query)
        {
            XElement plain = new XElement(e);
            plain.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            foreach (XElement element in plain.DescendantsAndSelf())
            {
                element.Name = element.Name.LocalName;
            }
            return new XDocument(plain).XPathSelectElements(query).Any();
        }
    }

    public class EventRecord
    {
        private readonly XElement e;

        internal EventRecord(XElement e)
        {
            this.e = e;
        }

        // System/TimeCreated/@SystemTime is UTC; Windows reports it as local time.
        public DateTime? TimeCreated
        {
            get
            {
                XNamespace ns = e.Name.Namespace;
                return ((DateTime?)e.Element(ns + "System").Element(ns + "TimeCreated").Attribute("SystemTime"))?.ToLocalTime();
            }
        }

        public string ToXml()
        {
            return e.ToString(SaveOptions.DisableFormatting);
        }
    }
}
