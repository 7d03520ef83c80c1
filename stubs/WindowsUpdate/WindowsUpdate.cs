// Stand-in for the Windows Update Agent's COM classes (wuapi.dll), compiled into the provider off
// Windows: the registered services are kept in $STANDIN_ROOT/wua/services.xml and each service's
// updates in $STANDIN_ROOT/wua/catalog-<serviceid>.xml; every property is the attribute of its name.
namespace WUApiLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;

    public class UpdateServiceManagerClass : UpdateServiceManager
    {
        public virtual IUpdateServiceCollection Services
        {
            get { return new Items(Wua.Load("services").Root.Elements().Select(service => new Entry(service))); }
        }

        public virtual void RemoveService(string serviceID)
        {
            Register(serviceID, null);
        }

        // The service's name comes from its catalog; flag 4 (asfRegisterServiceWithAU) registers it
        // with Automatic Updates.
        public virtual object AddService2(string serviceID, int flags, string authorizationCabPath)
        {
            Register(serviceID, new XElement("Service",
                new XAttribute("ServiceID", serviceID),
                new XAttribute("Name", (string)Wua.Load("catalog-" + serviceID.ToLowerInvariant()).Root.Attribute("Name")),
                new XAttribute("IsRegisteredWithAU", (flags & 4) != 0)));
            return null;
        }

        // Replaces the service's registration with service, or drops it when service is null.
        private static void Register(string serviceID, XElement service)
        {
            XDocument services = Wua.Load("services");
            services.Root.Elements().Where(s => Wua.Same((string)s.Attribute("ServiceID"), serviceID)).Remove();
            services.Root.Add(service);
            services.Save(Wua.File("services"));
        }
    }

    public class UpdateSessionClass : UpdateSession
    {
        public virtual IUpdateSearcher CreateUpdateSearcher()
        {
            return new Searcher();
        }
    }

    internal class Searcher : IUpdateSearcher
    {
        public ServerSelection ServerSelection { get; set; }

        public bool Online { get; set; }

        public string ServiceID { get; set; }

        // criteria: terms Name=value joined by AND and OR (AND binding tighter), each compared
        // with the update's boolean attribute Name.
        public ISearchResult Search(string criteria)
        {
            if (!new UpdateServiceManagerClass().Services.Cast<IUpdateService>().Any(service => Wua.Same(service.ServiceID, ServiceID)))
            {
                // WU_E_DS_UNKNOWNSERVICE
                throw new COMException("Exception from HRESULT: 0x80248014", unchecked((int)0x80248014));
            }
            IEnumerable<string[][]> any = Regex.Split(criteria.Trim(), @"\s+OR\s+", RegexOptions.IgnoreCase)
                .Select(all => Regex.Split(all, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(term => term.Split('=').Select(s => s.Trim()).ToArray()).ToArray());
            return new Items(Wua.Load("catalog-" + ServiceID.ToLowerInvariant()).Root.Elements("Update")
                .Where(update => any.Any(all => all.All(term => (bool)update.Attribute(term[0]) == XmlConvert.ToBoolean(term[1]))))
                .Select(update => new Entry(update)));
        }
    }

    // A service, an update (its own identity) or a category, over its element.
    internal class Entry : IUpdateService, IUpdate, IUpdateIdentity, ICategory
    {
        private readonly XElement element;

        public Entry(XElement element)
        {
            this.element = element;
        }

        public string Name => Get();

        public bool IsRegisteredWithAU => XmlConvert.ToBoolean(Get());

        public string ServiceID => Get();

        public string Title => Get();

        public ICategoryCollection Categories => new Items(element.Elements("Category").Select(category => new Entry(category)));

        public IUpdateIdentity Identity => this;

        public string UpdateID => Get();

        public bool IsInstalled => XmlConvert.ToBoolean(Get());

        public DateTime LastDeploymentChangeTime => XmlConvert.ToDateTime(Get(), XmlDateTimeSerializationMode.RoundtripKind);

        public StringCollection KBArticleIDs => new Items(element.Elements("KBArticleID").Select(kb => kb.Value));

        public string CategoryID => Get();

        public string Type => Get();

        private string Get([CallerMemberName] string name = null)
        {
            return (string)element.Attribute(name);
        }
    }

    // Every collection the agent hands back, and a search result (the updates it found).
    internal class Items : List<object>, IUpdateServiceCollection, UpdateCollection, ICategoryCollection, StringCollection, ISearchResult
    {
        public Items(IEnumerable<object> items) : base(items)
        {
        }

        public UpdateCollection Updates => this;

        ICategory ICategoryCollection.this[int index] => (ICategory)this[index];

        string StringCollection.this[int index] => (string)this[index];

        IEnumerator IUpdateServiceCollection.GetEnumerator() => GetEnumerator();

        IEnumerator UpdateCollection.GetEnumerator() => GetEnumerator();

        IEnumerator ICategoryCollection.GetEnumerator() => GetEnumerator();
    }

    internal static class Wua
    {
        public static string File(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STANDIN_ROOT"), "wua", name + ".xml");
        }

        public static XDocument Load(string name)
        {
            return XDocument.Load(File(name));
        }

        // Service IDs are GUIDs, compared without regard to case.
        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
