/*
 * Declares COM interop views of the Windows Update API. Sessions create searchers, a search
 * returns a result whose Updates collection yields updates, and each update exposes its identity,
 * categories and KB article IDs; the service manager lists, adds and removes update services.
 * TypeIdentifier marks each type for type equivalence, so the runtime matches these types to other
 * definitions by GUID, not by assembly. With no InterfaceType given, the interfaces are dual and
 * early-bound calls go through slots in declaration order, so reordering or inserting members
 * changes which native method runs.
 */
namespace WUApiLib
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DispId 0 is the default member, matching DefaultMember("Name"), so late-bound access to the
    /// object itself yields its name.
    /// </summary>
    [ComImport, Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B"), TypeIdentifier, DefaultMember("Name")]
    public interface ICategory
    {
        /// <summary>
        /// The marshaller converts the returned BSTR into a .NET string.
        /// </summary>
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020001)]
        string CategoryID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020007)]
        string Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// Returned by IUpdateSearcher.Search; Updates holds the matching updates as an enumerable COM
    /// collection.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C")]
    public interface ISearchResult
    {
        [DispId(0x60020003)]
        UpdateCollection Updates { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, TypeIdentifier, Guid("6A92B07A-D821-4682-B423-5C805022CC4D"), DefaultMember("Title")]
    public interface IUpdate
    {
        [DispId(0)]
        string Title { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020004)]
        ICategoryCollection Categories { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x6002000C)]
        IUpdateIdentity Identity { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000C)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x60020012)]
        bool IsInstalled { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020012)] get; }

        /// <summary>
        /// The native DATE value is marshalled to a System.DateTime.
        /// </summary>
        [DispId(0x60020016)]
        System.DateTime LastDeploymentChangeTime { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020016)] get; }

        /// <summary>
        /// StringCollection declares no enumerator, so article IDs are read by index from 0 to
        /// Count - 1.
        /// </summary>
        [DispId(0x60020028)]
        StringCollection KBArticleIDs { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020028)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, TypeIdentifier, Guid("46297823-9940-4C09-AED9-CD3EA6D05968")]
    public interface IUpdateIdentity
    {
        [DispId(0x60020003)]
        string UpdateID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020003)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, TypeIdentifier, Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA")]
    public interface IUpdateSearcher
    {
        [DispId(0x60020007)]
        ServerSelection ServerSelection { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)] [param: In] set; }

        /// <summary>
        /// The criteria string crosses as a BSTR, and the result comes back through the
        /// ISearchResult interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000C)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchResult Search([In, MarshalAs(UnmanagedType.BStr)] string criteria);

        [DispId(0x6002000D)]
        bool Online { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000D)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000D)] [param: In] set; }

        [DispId(0x6002000F)]
        string ServiceID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000F)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000F)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// Elements of IUpdateServiceManager2.Services; ServiceID here is the value that RemoveService
    /// takes.
    /// </summary>
    [ComImport, Guid("76B3B17E-AED6-4DA5-85F0-83587F81ABE3"), TypeIdentifier, DefaultMember("Name")]
    public interface IUpdateService
    {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020004)]
        bool IsRegisteredWithAU { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)] get; }

        [DispId(0x60020008)]
        string ServiceID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020008)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, TypeIdentifier, Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37")]
    public interface ICategoryCollection : System.Collections.IEnumerable
    {
        /// <summary>
        /// Reads a category by zero-based position, up to Count - 1.
        /// </summary>
        [DispId(0)]
        ICategory this[int index] { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// DispId -4 is the standard new-enum id, so foreach asks COM for an enumerator through
        /// this method; new hides the inherited IEnumerable.GetEnumerator behind the COM-backed
        /// one.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();

        [DispId(0x60020001)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)] get; }
    }

    [ComImport, TypeIdentifier, Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3")]
    public interface StringCollection
    {
        [DispId(0)]
        string this[int index] { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020001)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)] get; }
    }

    /// <summary>
    /// Exposes only enumeration, so updates are read with foreach.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("07F7438C-7709-4CA5-B518-91279288134E")]
    public interface UpdateCollection : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();
    }

    [ComImport, TypeIdentifier, Guid("9B0353AA-0E52-44FF-B8B0-1F7FA0437F88")]
    public interface IUpdateServiceCollection : System.Collections.IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();
    }

    [ComImport, TypeIdentifier, Guid("0BB8531D-7E8D-424F-986C-A0B8F60A3E7B")]
    public interface IUpdateServiceManager2
    {
        [DispId(0x60020001)]
        IUpdateServiceCollection Services { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
        void RemoveService([In, MarshalAs(UnmanagedType.BStr)] string serviceID);

        /// <summary>
        /// Takes a service ID, a flags integer and an authorization cab path, and returns an
        /// IDispatch object marshalled as object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030003)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object AddService2([In, MarshalAs(UnmanagedType.BStr)] string serviceID, [In] int flags, [In, MarshalAs(UnmanagedType.BStr)] string authorizationCabPath);
    }

    /// <summary>
    /// Shares the GUID of IUpdateServiceManager2 and adds CoClass, so new UpdateServiceManager()
    /// creates an UpdateServiceManagerClass COM object reached through this interface.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("0BB8531D-7E8D-424F-986C-A0B8F60A3E7B"), CoClass(typeof(UpdateServiceManagerClass))]
    public interface UpdateServiceManager : IUpdateServiceManager2
    {
    }

    [ComImport, TypeIdentifier, Guid("816858A4-260D-4260-933A-2585F1ABC76B")]
    public interface IUpdateSession
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IUpdateSearcher CreateUpdateSearcher();
    }

    /// <summary>
    /// Same pattern: new UpdateSession() creates the coclass, whose CreateUpdateSearcher starts
    /// each search.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("816858A4-260D-4260-933A-2585F1ABC76B"), CoClass(typeof(UpdateSessionClass))]
    public interface UpdateSession : IUpdateSession
    {
    }

    /// <summary>
    /// Members take the implicit values 0 to 3 in declaration order, which the native enumeration
    /// relies on, so reordering changes the value written to ServerSelection.
    /// </summary>
    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.ServerSelection")]
    public enum ServerSelection
    {
        ssDefault,
        ssManagedServer,
        ssWindowsUpdate,
        ssOthers
    }
}
