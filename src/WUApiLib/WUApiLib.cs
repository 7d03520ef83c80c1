namespace WUApiLib
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B"), TypeIdentifier, DefaultMember("Name")]
    public interface ICategory
    {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020001)]
        string CategoryID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020001)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020007)]
        string Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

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

        [DispId(0x60020016)]
        System.DateTime LastDeploymentChangeTime { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020016)] get; }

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

        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000C)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ISearchResult Search([In, MarshalAs(UnmanagedType.BStr)] string criteria);

        [DispId(0x6002000D)]
        bool Online { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000D)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000D)] [param: In] set; }

        [DispId(0x6002000F)]
        string ServiceID { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000F)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000F)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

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

    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.ServerSelection")]
    public enum ServerSelection
    {
        ssDefault,
        ssManagedServer,
        ssWindowsUpdate,
        ssOthers
    }
}
